"""apply_pptx_template tool (PptxSkill): {source_path, template_path, output_path?} -> the source's slide texts
and pictures re-laid on the template (first slide on its cover layout, the rest on layout 1)."""
import os, re, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import existing, need, out_path, run
from ooxml import Pptx, para_texts, shapes


def content(src, part):
    xml, rels, title, body, imgs = src.parts[part], src.rels(part), [], [], []
    for m, _, typ in shapes(xml):
        if typ in ('title', 'ctrTitle'):
            title += [t for t in para_texts(m.group(0)) if t.strip()]
        elif m.group(1) == 'pic':
            rid = re.search(r'r:embed="([^"]+)"', m.group(0))
            if rid and rid.group(1) in rels:
                t = rels[rid.group(1)][1]
                imgs.append((src.parts[t], t.rsplit('.', 1)[-1]))
        elif typ not in ('dt', 'ftr', 'sldNum', 'hdr'):
            body += [t for t in para_texts(m.group(0)) if t.strip()]
    return {'title': ' '.join(title), 'content': '\n'.join(body), 'images': imgs}


def main(a):
    src = Pptx(existing(need(a, 'source_path')))
    items = [content(src, p) for p in src.slides()]
    if not items:
        raise ValueError('源文件没有幻灯片')
    deck = Pptx(existing(need(a, 'template_path')))
    deck.clear_slides()
    n = deck.build(items[0]['title'], items[0]['content'], items[1:], items[0]['images'])
    path = out_path(a, 'ppt', '.pptx')
    deck.save(path)
    return '已将 %d 张幻灯片的内容迁移到新模板，已保存到: %s' % (n, path)


run(main)
