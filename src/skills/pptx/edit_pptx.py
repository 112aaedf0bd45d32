"""edit_pptx tool (PptxSkill): {pptx_path, operations: [{op, slide (1-based), ...}], output_path?} -> runs
add_shape, add_textbox, add_image, set_background, delete_shape in order; sizes in points; overwrites the file
unless output_path is given."""
import os, re, sys
from xml.sax.saxutils import escape
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import existing, need, out_path, run
from ooxml import PT, Pptx, image_size, paras, pic, shapes, text_sp, xfrm

PRESETS = {'rectangle': 'rect', 'rounded_rectangle': 'roundRect', 'oval': 'ellipse', 'circle': 'ellipse', 'triangle': 'triangle',
           'right_triangle': 'rtTriangle', 'diamond': 'diamond', 'pentagon': 'pentagon', 'hexagon': 'hexagon', 'octagon': 'octagon',
           'arrow_right': 'rightArrow', 'arrow_left': 'leftArrow', 'arrow_up': 'upArrow', 'arrow_down': 'downArrow',
           'star_4': 'star4', 'star_5': 'star5', 'star_6': 'star6', 'heart': 'heart', 'cloud': 'cloud', 'lightning': 'lightningBolt'}
ALIGN = {'left': 'l', 'center': 'ctr', 'right': 'r'}


def solid(c):
    c = str(c).lstrip('#')
    if not re.fullmatch(r'[0-9A-Fa-f]{6}', c):
        raise ValueError('颜色应为 #RRGGBB: ' + c)
    return '<a:solidFill><a:srgbClr val="%s"/></a:solidFill>' % c.upper()


def box(op, w, h):
    return tuple(int(float(op[k] if op.get(k) is not None else d) * PT) for k, d in (('left', 50), ('top', 50), ('width', w), ('height', h)))


def image(op):
    f = existing(need(op, 'file'))
    with open(f, 'rb') as fh:
        return fh.read(), f.rsplit('.', 1)[-1]


def apply(deck, part, op, nid):
    """Returns (new slide xml, message)."""
    xml, kind = deck.parts[part], op.get('op')
    if kind == 'add_shape':
        prst = PRESETS.get(op.get('shape') or 'rectangle')
        if not prst:
            raise ValueError('不支持的形状: %s（可用: %s）' % (op.get('shape'), ', '.join(PRESETS)))
        name = '%s %d' % (op.get('shape') or 'rectangle', nid)
        el = ('<p:sp><p:nvSpPr><p:cNvPr id="%d" name="%s"/><p:cNvSpPr/><p:nvPr/></p:nvSpPr><p:spPr>%s<a:prstGeom prst="%s"><a:avLst/></a:prstGeom>%s%s'
              '</p:spPr><p:style><a:lnRef idx="2"><a:schemeClr val="accent1"><a:shade val="50000"/></a:schemeClr></a:lnRef><a:fillRef idx="1">'
              '<a:schemeClr val="accent1"/></a:fillRef><a:effectRef idx="0"><a:schemeClr val="accent1"/></a:effectRef><a:fontRef idx="minor">'
              '<a:schemeClr val="lt1"/></a:fontRef></p:style><p:txBody><a:bodyPr rtlCol="0" anchor="ctr"/><a:lstStyle/>%s</p:txBody></p:sp>'
              % (nid, escape(name), xfrm(*box(op, 150, 100)), prst, solid(op['fill']) if op.get('fill') else '',
                 '<a:ln>%s</a:ln>' % solid(op['line']) if op.get('line') else '', paras(op.get('text'), False, ppr='<a:pPr algn="ctr"/>')))
    elif kind == 'add_textbox':
        name, font = 'TextBox %d' % nid, escape(str(op.get('font') or ''), {'"': '&quot;'})
        rpr = '<a:rPr lang="zh-CN"%s%s>%s%s</a:rPr>' % (' sz="%d"' % (float(op['font_size']) * 100) if op.get('font_size') else '', ' b="1"' if op.get('bold') else '',
                                                      solid(op['font_color']) if op.get('font_color') else '',
                                                      '<a:latin typeface="%s"/><a:ea typeface="%s"/>' % (font, font) if font else '')
        el = text_sp(nid, name, box(op, 300, 50), paras(need(op, 'text'), False, rpr, '<a:pPr algn="%s"/>' % ALIGN.get(op.get('align'), 'l')))
    elif kind == 'add_image':
        data, ext = image(op)
        w, h = image_size(data) or (400, 300)
        if op.get('width') is None and op.get('height') is None:
            op = dict(op, width=w * .75, height=h * .75)
        elif op.get('width') is None:
            op = dict(op, width=float(op['height']) * w / h)
        elif op.get('height') is None:
            op = dict(op, height=float(op['width']) * h / w)
        name = 'Picture %d' % nid
        el = pic(nid, name, deck.add_media(part, data, ext), box(op, 0, 0))
    elif kind == 'set_background':
        if op.get('file'):
            fill = '<a:blipFill dpi="0" rotWithShape="1"><a:blip r:embed="%s"/><a:srcRect/><a:stretch><a:fillRect/></a:stretch></a:blipFill>' % deck.add_media(part, *image(op))
        else:
            fill = solid(need(op, 'color'))
        xml = re.sub(r'<p:bg>.*?</p:bg>', '', xml, flags=re.S)
        return re.sub(r'<p:cSld\b[^>]*>', lambda m: m.group(0) + '<p:bg><p:bgPr>%s<a:effectLst/></p:bgPr></p:bg>' % fill, xml, 1), '设置背景'
    elif kind == 'delete_shape':
        name = need(op, 'name')
        hits = [m for m, n, _ in shapes(xml) if n == name]
        if not hits:
            raise ValueError('未找到形状: %s（本页形状: %s）' % (name, ', '.join(n for _, n, _ in shapes(xml))))
        for m in reversed(hits):
            xml = xml[:m.start()] + xml[m.end():]
        return xml, "删除形状 '%s'" % name
    else:
        raise ValueError('未知操作: %s' % kind)
    return xml.replace('</p:spTree>', el + '</p:spTree>', 1), "添加 '%s'" % name


def main(a):
    src = existing(need(a, 'pptx_path'))
    deck, done = Pptx(src), []
    slides = deck.slides()
    for i, op in enumerate(need(a, 'operations'), 1):
        n = int(op.get('slide') or 0)
        if not 1 <= n <= len(slides):
            raise ValueError('第 %d 个操作: 幻灯片编号 %s 超出范围（共 %d 张）' % (i, op.get('slide'), len(slides)))
        xml = deck.parts[slides[n - 1]]
        nid = max([1] + [int(x) for x in re.findall(r'<p:cNvPr\b[^>]*\bid="(\d+)"', xml)]) + 1
        deck.parts[slides[n - 1]], msg = apply(deck, slides[n - 1], op, nid)
        done.append('第 %d 页: %s' % (n, msg))
    path = out_path(a, 'ppt', '.pptx') if a.get('output_path') else src
    deck.save(path)
    return 'PPT 已编辑，已保存到: %s\n' % path + '\n'.join(done)


run(main)
