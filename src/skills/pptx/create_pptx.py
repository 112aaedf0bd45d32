"""create_pptx tool (PptxSkill fallback when its template engine fails): {title, subtitle?, template?, slides:
[{title, content, type, image, images, image_labels}], output_path?} -> a plain 16:9 deck (cover + one slide per
item); `template` names a built-in template of the C# engine and is not used here."""
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import need, out_path, run
from ooxml import Pptx


def main(a):
    title = need(a, 'title')
    deck = Pptx()
    n = deck.build(title, a.get('subtitle') or '', a.get('slides') or [])
    path = out_path(a, 'ppt', '.pptx')
    deck.save(path)
    return 'PowerPoint 演示文稿已创建，已保存到: %s\n共 %d 张幻灯片（含封面）' % (path, n)


run(main)
