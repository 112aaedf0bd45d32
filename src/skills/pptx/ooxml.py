"""Minimal .pptx (PresentationML) reading and writing with the standard library, for the pptx skill scripts
(python-pptx is not available). Parts are kept as text/bytes in a dict and edited as XML strings."""
import posixpath, re, struct, zipfile
from xml.sax.saxutils import escape, unescape

NS = ('xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main" '
      'xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships" '
      'xmlns:p="http://schemas.openxmlformats.org/presentationml/2006/main"')
RT = 'http://schemas.openxmlformats.org/officeDocument/2006/relationships/'
CT = 'application/vnd.openxmlformats-officedocument.presentationml.'
PT = 12700  # EMU per point
HDR = '<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n'
GRP = '<p:nvGrpSpPr><p:cNvPr id="1" name=""/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>'


def _rels(*targets):
    return HDR + '<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">' + ''.join(
        '<Relationship Id="rId%d" Type="%s%s" Target="%s"/>' % (i + 1, RT, t, f) for i, (t, f) in enumerate(targets)) + '</Relationships>'


def _ph_sp(id_, typ, idx, x, y, cx, cy, lvl1):
    return ('<p:sp><p:nvSpPr><p:cNvPr id="%d" name="%s"/><p:cNvSpPr><a:spLocks noGrp="1"/></p:cNvSpPr><p:nvPr><p:ph type="%s"%s/>'
            '</p:nvPr></p:nvSpPr><p:spPr><a:xfrm><a:off x="%d" y="%d"/><a:ext cx="%d" cy="%d"/></a:xfrm></p:spPr><p:txBody><a:bodyPr/>'
            '<a:lstStyle><a:lvl1pPr %s</a:lvl1pPr></a:lstStyle><a:p><a:endParaRPr lang="zh-CN"/></a:p></p:txBody></p:sp>'
            % (id_, typ, typ, ' idx="%d"' % idx if idx else '', x, y, cx, cy, lvl1))


def _layout(typ, name, sps):
    return HDR + '<p:sldLayout %s type="%s" preserve="1"><p:cSld name="%s"><p:spTree>%s%s</p:spTree></p:cSld>' \
        '<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>' % (NS, typ, name, GRP, sps)


def _clr(name, val):
    return '<a:%s><a:srgbClr val="%s"/></a:%s>' % (name, val, name)


def base_parts():
    """A blank 16:9 deck: one master, a title layout and a title+content layout, one theme, no slides."""
    solid, three = '<a:solidFill><a:schemeClr val="phClr"/></a:solidFill>', lambda s: s * 3
    theme = (HDR + '<a:theme xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main" name="Office"><a:themeElements>'
             '<a:clrScheme name="Office"><a:dk1><a:sysClr val="windowText" lastClr="000000"/></a:dk1><a:lt1><a:sysClr val="window" lastClr="FFFFFF"/></a:lt1>'
             + ''.join(_clr(n, v) for n, v in zip(('dk2', 'lt2', 'accent1', 'accent2', 'accent3', 'accent4', 'accent5', 'accent6', 'hlink', 'folHlink'),
                                                  ('44546A', 'E7E6E6', '4472C4', 'ED7D31', 'A5A5A5', 'FFC000', '5B9BD5', '70AD47', '0563C1', '954F72')))
             + '</a:clrScheme><a:fontScheme name="Office"><a:majorFont><a:latin typeface="Calibri Light"/><a:ea typeface=""/><a:cs typeface=""/></a:majorFont>'
             '<a:minorFont><a:latin typeface="Calibri"/><a:ea typeface=""/><a:cs typeface=""/></a:minorFont></a:fontScheme><a:fmtScheme name="Office">'
             '<a:fillStyleLst>' + three(solid) + '</a:fillStyleLst><a:lnStyleLst>' + ''.join('<a:ln w="%d">%s</a:ln>' % (w, solid) for w in (6350, 12700, 19050))
             + '</a:lnStyleLst><a:effectStyleLst>' + three('<a:effectStyle><a:effectLst/></a:effectStyle>') + '</a:effectStyleLst><a:bgFillStyleLst>'
             + three(solid) + '</a:bgFillStyleLst></a:fmtScheme></a:themeElements></a:theme>')
    style = lambda sz, f: '<a:lvl1pPr><a:defRPr sz="%d"><a:solidFill><a:schemeClr val="tx1"/></a:solidFill><a:latin typeface="+%s-lt"/><a:ea typeface="+%s-ea"/></a:defRPr></a:lvl1pPr>' % (sz, f, f)
    master = (HDR + '<p:sldMaster %s><p:cSld><p:bg><p:bgRef idx="1001"><a:schemeClr val="bg1"/></p:bgRef></p:bg><p:spTree>%s</p:spTree></p:cSld>'
              '<p:clrMap bg1="lt1" tx1="dk1" bg2="lt2" tx2="dk2" accent1="accent1" accent2="accent2" accent3="accent3" accent4="accent4" '
              'accent5="accent5" accent6="accent6" hlink="hlink" folHlink="folHlink"/><p:sldLayoutIdLst><p:sldLayoutId id="2147483649" r:id="rId1"/>'
              '<p:sldLayoutId id="2147483650" r:id="rId2"/></p:sldLayoutIdLst><p:txStyles><p:titleStyle>%s</p:titleStyle><p:bodyStyle>%s</p:bodyStyle>'
              '<p:otherStyle/></p:txStyles></p:sldMaster>' % (NS, GRP, style(4000, 'mj'), style(2000, 'mn')))
    ctr = 'algn="ctr"><a:defRPr sz="%d"/>'
    return {
        '[Content_Types].xml': HDR + '<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">'
        '<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/>'
        + ''.join('<Override PartName="/ppt/%s" ContentType="%s"/>' % (n, t) for n, t in (
            ('presentation.xml', CT + 'presentation.main+xml'), ('slideMasters/slideMaster1.xml', CT + 'slideMaster+xml'),
            ('slideLayouts/slideLayout1.xml', CT + 'slideLayout+xml'), ('slideLayouts/slideLayout2.xml', CT + 'slideLayout+xml'),
            ('theme/theme1.xml', 'application/vnd.openxmlformats-officedocument.theme+xml'), ('presProps.xml', CT + 'presProps+xml'),
            ('viewProps.xml', CT + 'viewProps+xml'), ('tableStyles.xml', CT + 'tableStyles+xml'))) + '</Types>',
        '_rels/.rels': _rels(('officeDocument', 'ppt/presentation.xml')),
        'ppt/presentation.xml': HDR + '<p:presentation %s><p:sldMasterIdLst><p:sldMasterId id="2147483648" r:id="rId1"/></p:sldMasterIdLst>'
        '<p:sldIdLst/><p:sldSz cx="12192000" cy="6858000"/><p:notesSz cx="6858000" cy="9144000"/></p:presentation>' % NS,
        'ppt/_rels/presentation.xml.rels': _rels(('slideMaster', 'slideMasters/slideMaster1.xml'), ('theme', 'theme/theme1.xml'),
                                                 ('presProps', 'presProps.xml'), ('viewProps', 'viewProps.xml'), ('tableStyles', 'tableStyles.xml')),
        'ppt/presProps.xml': HDR + '<p:presentationPr %s/>' % NS,
        'ppt/viewProps.xml': HDR + '<p:viewPr %s/>' % NS,
        'ppt/tableStyles.xml': HDR + '<a:tblStyleLst xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main" def="{5C22544A-7EE6-4342-B048-85BDC9FD1C3A}"/>',
        'ppt/theme/theme1.xml': theme,
        'ppt/slideMasters/slideMaster1.xml': master,
        'ppt/slideMasters/_rels/slideMaster1.xml.rels': _rels(('slideLayout', '../slideLayouts/slideLayout1.xml'),
                                                              ('slideLayout', '../slideLayouts/slideLayout2.xml'), ('theme', '../theme/theme1.xml')),
        'ppt/slideLayouts/slideLayout1.xml': _layout('title', 'Title Slide', _ph_sp(2, 'ctrTitle', 0, 1524000, 1122363, 9144000, 2387600, ctr % 5400)
                                                     + _ph_sp(3, 'subTitle', 1, 1524000, 3602038, 9144000, 1655762, ctr % 2400)),
        'ppt/slideLayouts/slideLayout2.xml': _layout('obj', 'Title and Content', _ph_sp(2, 'title', 0, 838200, 365125, 10515600, 1325563, '>')
                                                     + _ph_sp(3, 'body', 1, 838200, 1825625, 10515600, 4351338, '>')),
        'ppt/slideLayouts/_rels/slideLayout1.xml.rels': _rels(('slideMaster', '../slideMasters/slideMaster1.xml')),
        'ppt/slideLayouts/_rels/slideLayout2.xml.rels': _rels(('slideMaster', '../slideMasters/slideMaster1.xml')),
    }


def image_size(data):
    """Pixel size of a PNG, GIF or JPEG (None if unknown)."""
    if data[:8] == b'\x89PNG\r\n\x1a\n':
        return struct.unpack('>II', data[16:24])
    if data[:4] == b'GIF8':
        return struct.unpack('<HH', data[6:10])
    i = 2
    while data[:2] == b'\xff\xd8' and i + 9 < len(data):
        marker, size = data[i + 1], struct.unpack('>H', data[i + 2:i + 4])[0]
        if 0xC0 <= marker <= 0xCF and marker not in (0xC4, 0xC8, 0xCC):
            h, w = struct.unpack('>HH', data[i + 5:i + 9])
            return w, h
        i += 2 + size
    return None


def paras(text, bullets=True, rpr='<a:rPr lang="zh-CN"/>', ppr=''):
    """<a:p> per line; with bullets a line starting '- ' gets a bullet, other lines none."""
    out = []
    for line in str(text or '').splitlines() or ['']:
        s = line.strip()
        if bullets and s.startswith('- '):
            pp, s = '<a:pPr marL="285750" indent="-285750"><a:buFont typeface="Arial"/><a:buChar char="&#8226;"/></a:pPr>', s[2:]
        else:
            pp = ppr or ('<a:pPr marL="0" indent="0"><a:buNone/></a:pPr>' if bullets else '')
        out.append('<a:p>%s<a:r>%s<a:t>%s</a:t></a:r></a:p>' % (pp, rpr, escape(s)) if s else '<a:p>%s</a:p>' % pp)
    return ''.join(out)


def xfrm(x, y, cx, cy):
    return '<a:xfrm><a:off x="%d" y="%d"/><a:ext cx="%d" cy="%d"/></a:xfrm>' % (x, y, cx, cy)


def text_sp(id_, name, box, body, ph=None, anchor=''):
    """A placeholder (ph = '<p:ph .../>', box may be None to inherit the layout's) or a text box."""
    nv = '<p:cNvSpPr><a:spLocks noGrp="1"/></p:cNvSpPr><p:nvPr>%s</p:nvPr>' % ph if ph else '<p:cNvSpPr txBox="1"/><p:nvPr/>'
    geom = '' if ph else '<a:prstGeom prst="rect"><a:avLst/></a:prstGeom><a:noFill/>'
    return ('<p:sp><p:nvSpPr><p:cNvPr id="%d" name="%s"/>%s</p:nvSpPr><p:spPr>%s%s</p:spPr><p:txBody><a:bodyPr wrap="square"%s>%s</a:bodyPr>'
            '<a:lstStyle/>%s</p:txBody></p:sp>' % (id_, escape(name, {'"': '&quot;'}), nv, xfrm(*box) if box else '', geom, anchor,
                                                   '' if ph else '<a:normAutofit/>', body))


def pic(id_, name, rid, box):
    return ('<p:pic><p:nvPicPr><p:cNvPr id="%d" name="%s"/><p:cNvPicPr><a:picLocks noChangeAspect="1"/></p:cNvPicPr><p:nvPr/></p:nvPicPr>'
            '<p:blipFill><a:blip r:embed="%s"/><a:stretch><a:fillRect/></a:stretch></p:blipFill><p:spPr>%s<a:prstGeom prst="rect"><a:avLst/>'
            '</a:prstGeom></p:spPr></p:pic>' % (id_, escape(name, {'"': '&quot;'}), rid, xfrm(*box)))


def shapes(xml):
    """(element xml, name, ph type or None) of each shape/picture in a slide."""
    for m in re.finditer(r'<p:(sp|pic|cxnSp|graphicFrame)\b[^>]*>.*?</p:\1>', xml, re.S):
        name = re.search(r'<p:cNvPr\b[^>]*\bname="([^"]*)"', m.group(0))
        ph = re.search(r'<p:ph\b([^>]*)/?>', m.group(0))
        typ = (re.search(r'type="(\w+)"', ph.group(1)) or [0, 'obj'])[1] if ph else None
        yield m, unescape(name.group(1), {'&quot;': '"'}) if name else '', typ


def para_texts(xml):
    return [unescape(''.join(re.findall(r'<a:t>([^<]*)</a:t>', p))) for p in re.findall(r'<a:p>.*?</a:p>|<a:p/>', xml, re.S)]


class Pptx:
    def __init__(self, path=None):
        if path:
            with zipfile.ZipFile(path) as z:
                self.parts = {n: z.read(n) for n in z.namelist()}
            for n, v in self.parts.items():
                if n.endswith('.xml') or n.endswith('.rels'):
                    self.parts[n] = v.decode('utf-8')
            ct = self.parts['[Content_Types].xml']  # a .potx template is saved as a presentation
            self.parts['[Content_Types].xml'] = ct.replace(CT + 'template.main+xml', CT + 'presentation.main+xml')
        else:
            self.parts = base_parts()

    def save(self, path):
        names = ['[Content_Types].xml'] + [n for n in self.parts if n != '[Content_Types].xml']
        with zipfile.ZipFile(path, 'w', zipfile.ZIP_DEFLATED) as z:
            for n in names:
                v = self.parts[n]
                z.writestr(n, v.encode('utf-8') if isinstance(v, str) else v)

    @staticmethod
    def rels_name(part):
        d, f = posixpath.split(part)
        return posixpath.join(d, '_rels', f + '.rels')

    def rels(self, part):
        """{rId: (type suffix, resolved part name)} of a part's internal relationships."""
        out = {}
        for m in re.finditer(r'<Relationship\b([^>]*)/?>', self.parts.get(self.rels_name(part), '')):
            at = dict(re.findall(r'(\w+)="([^"]*)"', m.group(1)))
            if at.get('TargetMode') != 'External':
                t = at['Target']
                out[at['Id']] = (at['Type'].rsplit('/', 1)[-1], t.lstrip('/') if t.startswith('/') else posixpath.normpath(posixpath.join(posixpath.dirname(part), t)))
        return out

    def add_rel(self, part, typ, target):
        rn = self.rels_name(part)
        x = self.parts.get(rn) or _rels()
        ids = set(re.findall(r'\bId="([^"]*)"', x))
        rid = next('rId%d' % i for i in range(1, 100000) if 'rId%d' % i not in ids)
        rel = '<Relationship Id="%s" Type="%s%s" Target="%s"/>' % (rid, RT, typ, posixpath.relpath(target, posixpath.dirname(part)))
        self.parts[rn] = x.replace('</Relationships>', rel + '</Relationships>')
        return rid

    def new_part(self, pattern, content, ctype=None):
        """Adds part pattern % N for the first free N; an Override content type unless ctype is None."""
        name = next(pattern % i for i in range(1, 100000) if pattern % i not in self.parts)
        self.parts[name] = content
        if ctype:
            self.parts['[Content_Types].xml'] = self.parts['[Content_Types].xml'].replace(
                '</Types>', '<Override PartName="/%s" ContentType="%s"/></Types>' % (name, ctype))
        return name

    def add_media(self, part, data, ext):
        """Stores image bytes and relates them to part; returns the rId."""
        ext = ext.lower().lstrip('.').replace('jpg', 'jpeg')
        ct = self.parts['[Content_Types].xml']
        if not re.search(r'Extension="%s"' % ext, ct, re.I):
            mime = {'emf': 'x-emf', 'wmf': 'x-wmf', 'svg': 'svg+xml', 'tif': 'tiff'}.get(ext, ext)
            self.parts['[Content_Types].xml'] = ct.replace('<Default ', '<Default Extension="%s" ContentType="image/%s"/><Default ' % (ext, mime), 1)
        return self.add_rel(part, 'image', self.new_part('ppt/media/image%d.' + ext, data))

    def slides(self):
        pres, rels = self.parts['ppt/presentation.xml'], self.rels('ppt/presentation.xml')
        return [rels[rid][1] for rid in re.findall(r'<p:sldId\b[^>]*\br:id="([^"]+)"', pres)]

    def layouts(self):
        master = next(t for _, (typ, t) in sorted(self.rels('ppt/presentation.xml').items()) if typ == 'slideMaster')
        rels = self.rels(master)
        return [rels[rid][1] for rid in re.findall(r'<p:sldLayoutId\b[^>]*\br:id="([^"]+)"', self.parts[master])]

    def size(self):
        m = re.search(r'<p:sldSz\b[^>]*\bcx="(\d+)"[^>]*\bcy="(\d+)"', self.parts['ppt/presentation.xml'])
        return int(m.group(1)), int(m.group(2))

    def add_slide(self, layout, sptree):
        part = self.new_part('ppt/slides/slide%d.xml', HDR + '<p:sld %s><p:cSld><p:spTree>%s%s</p:spTree></p:cSld><p:clrMapOvr>'
                             '<a:masterClrMapping/></p:clrMapOvr></p:sld>' % (NS, GRP, sptree), CT + 'slide+xml')
        self.add_rel(part, 'slideLayout', layout)
        rid = self.add_rel('ppt/presentation.xml', 'slide', part)
        pres = self.parts['ppt/presentation.xml'].replace('<p:sldIdLst/>', '<p:sldIdLst></p:sldIdLst>')
        if '<p:sldIdLst>' not in pres:
            pres = re.sub(r'(<p:sldSz\b)', r'<p:sldIdLst></p:sldIdLst>\1', pres, 1)
        sid = max([255] + [int(i) for i in re.findall(r'<p:sldId\b[^>]*\bid="(\d+)"', pres)]) + 1
        self.parts['ppt/presentation.xml'] = pres.replace('</p:sldIdLst>', '<p:sldId id="%d" r:id="%s"/></p:sldIdLst>' % (sid, rid))
        return part

    def clear_slides(self):
        """Removes every slide (and its notes) and the section list that names them."""
        pres, prel = self.parts['ppt/presentation.xml'], self.rels_name('ppt/presentation.xml')
        for rid, (typ, target) in self.rels('ppt/presentation.xml').items():
            if typ != 'slide':
                continue
            gone = [target] + [t for ty, t in self.rels(target).values() if ty == 'notesSlide']
            for g in gone + [self.rels_name(g) for g in gone]:
                self.parts.pop(g, None)
                self.parts['[Content_Types].xml'] = re.sub(r'<Override PartName="/%s"[^>]*/>' % re.escape(g), '', self.parts['[Content_Types].xml'])
            self.parts[prel] = re.sub(r'<Relationship\b[^>]*\bId="%s"[^>]*/>' % rid, '', self.parts[prel])
        pres = re.sub(r'<p:sldId\b[^>]*/>', '', pres)
        self.parts['ppt/presentation.xml'] = re.sub(r'<p:ext uri="\{521415D9-36F7-43E2-AB2F-B90AF26B5E84\}">.*?</p:ext>', '', pres, flags=re.S)

    def build(self, title, subtitle, slides, cover_images=()):
        """A cover slide (first layout) then one slide per item {title, content, type, image, images, image_labels, layout};
        images are paths or (bytes, ext). Returns the slide count added."""
        lays = self.layouts()
        self._slide(lays[0], title, subtitle, list(cover_images), [], cover=True)
        for s in slides or []:
            imgs = ([s['image']] if s.get('image') else []) + list(s.get('images') or [])
            sec = s.get('type') == 'section'
            lay = lays[0 if sec else max(0, min(int(1 if s.get('layout') is None else s['layout']), len(lays) - 1))]
            self._slide(lay, s.get('title', ''), s.get('content', ''), imgs, s.get('image_labels') or [], cover=sec)
        return 1 + len(slides or [])

    def _slide(self, layout, title, body, imgs, labels, cover=False):
        W, H = self.size()
        phs = [('<p:ph%s/>' % ''.join(' ' + a for a in re.findall(r'\b(?:type|idx)="\w+"', m.group(1))), (re.search(r'type="(\w+)"', m.group(1)) or [0, 'obj'])[1])
               for m in re.finditer(r'<p:ph\b([^>]*?)/?>', self.parts[layout])]
        tph = next((p for p, t in phs if t in ('title', 'ctrTitle')), None)
        bph = next((p for p, t in phs if t in (('subTitle', 'body', 'obj') if cover else ('body', 'obj', 'subTitle'))), None)
        ax, ay, aw, ah = int(W * .069), int(H * .266), int(W * .862), int(H * .634)
        tbox = None if tph else (ax, int(H * .053), aw, int(H * .193))
        bbox = None if bph else (ax, ay, aw, ah)
        if imgs and str(body or '').strip():
            bbox, (ax, aw) = (ax, ay, aw // 2 - int(W * .01), ah), (ax + aw // 2 + int(W * .01), aw // 2 - int(W * .01))
        tree = text_sp(2, 'Title', tbox, paras(title, False), tph, '' if tph else ' anchor="ctr"')
        if str(body or '').strip():
            tree += text_sp(3, 'Content', bbox, paras(body, not cover), bph)
        part = self.add_slide(layout, '')
        lab_h = int(ah * .1) if labels else 0
        cw = aw // max(1, len(imgs))
        for i, img in enumerate(imgs):
            data, ext = img if isinstance(img, tuple) else (open(img, 'rb').read(), img.rsplit('.', 1)[-1])
            w, h = image_size(data) or (4, 3)
            k = min((cw - int(W * .01)) / w, (ah - lab_h) / h)
            x, y = ax + i * cw + (cw - int(w * k)) // 2, ay + (ah - lab_h - int(h * k)) // 2
            tree += pic(10 + 2 * i, 'Picture %d' % (i + 1), self.add_media(part, data, ext), (x, y, int(w * k), int(h * k)))
            if i < len(labels):
                tree += text_sp(11 + 2 * i, 'Label %d' % (i + 1), (ax + i * cw, ay + ah - lab_h, cw, lab_h), paras(labels[i], False, ppr='<a:pPr algn="ctr"/>'))
        self.parts[part] = self.parts[part].replace('</p:spTree>', tree + '</p:spTree>')
