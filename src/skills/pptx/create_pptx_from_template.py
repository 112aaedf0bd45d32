"""create_pptx_from_template tool (PptxSkill): {template_path, title, subtitle?, slides: [{title, content, image,
layout}], output_path?} -> the template's master/theme with its own slides removed, a cover on its first layout,
then one slide per item on layout `layout` (default 1)."""
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import existing, need, out_path, run
from ooxml import Pptx


def main(a):
    deck = Pptx(existing(need(a, 'template_path')))
    deck.clear_slides()
    n = deck.build(need(a, 'title'), a.get('subtitle') or '', a.get('slides') or [])
    path = out_path(a, 'ppt', '.pptx')
    deck.save(path)
    return 'PowerPoint 演示文稿已按模板创建，已保存到: %s\n共 %d 张幻灯片（含封面）' % (path, n)


run(main)
