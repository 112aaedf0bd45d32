"""create_docx tool (DocxSkill): {title?, content, output_path?} -> Word document; prints its path."""
import os, re, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import need, out_path, run


def main(a):
    from docx import Document  # here, so a missing package is reported as {"error"}
    content = need(a, 'content')
    path = out_path(a, 'docx', '.docx')
    doc = Document()
    if a.get('title'):
        doc.add_heading(a['title'], 0)
    for line in str(content).splitlines():
        s = line.strip()
        h = re.match(r'(#{1,6})\s+(.*)', s)
        if not s:
            continue
        if h:
            doc.add_heading(h.group(2), len(h.group(1)))
        elif s.startswith('- '):
            doc.add_paragraph(s[2:].strip(), style='List Bullet')
        else:
            doc.add_paragraph(s)
    doc.save(path)
    return 'Word 文档已创建，已保存到: ' + path


run(main)
