"""create_pdf tool (PdfSkill): {title?, content, output_path?} -> PDF (one paragraph per line); prints its path."""
import os, sys
from xml.sax.saxutils import escape
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import need, out_path, run


def cjk_font():
    """A Chinese-capable TrueType font (Windows, or Debian's fonts-wqy-microhei), embedded;
    else the Adobe CID font STSong-Light (not embedded, its text is not extractable by pypdf)."""
    from reportlab.pdfbase import pdfmetrics
    from reportlab.pdfbase.cidfonts import UnicodeCIDFont
    from reportlab.pdfbase.ttfonts import TTFont
    win = os.path.join(os.environ.get('WINDIR', r'C:\Windows'), 'Fonts')
    for p in [os.path.join(win, f) for f in ('simhei.ttf', 'msyh.ttc', 'simsun.ttc')] + ['/usr/share/fonts/truetype/wqy/wqy-microhei.ttc']:
        if os.path.isfile(p):
            try:
                pdfmetrics.registerFont(TTFont('CJK', p))
                return 'CJK'
            except Exception:
                pass
    pdfmetrics.registerFont(UnicodeCIDFont('STSong-Light'))
    return 'STSong-Light'


def main(a):
    from reportlab.lib.styles import getSampleStyleSheet  # here, so a missing package is reported as {"error"}
    from reportlab.platypus import Paragraph, SimpleDocTemplate
    content = need(a, 'content')
    path = out_path(a, 'pdf', '.pdf')
    font, ss = cjk_font(), getSampleStyleSheet()
    for s in ('Title', 'BodyText'):
        ss[s].fontName, ss[s].wordWrap = font, 'CJK'
    ss['BodyText'].leading, ss['BodyText'].spaceAfter = 16, 6
    story = [Paragraph(escape(a['title']), ss['Title'])] if a.get('title') else []
    story += [Paragraph(escape(l.strip()), ss['BodyText']) for l in str(content).splitlines() if l.strip()]
    SimpleDocTemplate(path, title=a.get('title') or '').build(story)
    return 'PDF 文档已创建，已保存到: ' + path


run(main)
