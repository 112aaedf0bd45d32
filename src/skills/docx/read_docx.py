"""read_docx tool (DocxSkill): {file_path} -> the document's text (paragraphs, then table rows tab-separated)."""
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import existing, need, run


def main(a):
    from docx import Document  # here, so a missing package is reported as {"error"}
    doc = Document(existing(need(a, 'file_path')))
    parts = [p.text for p in doc.paragraphs if p.text.strip()]
    for t in doc.tables:
        parts += ['\t'.join(c.text for c in row.cells) for row in t.rows]
    return '\n'.join(parts) or '（文档中没有文字）'


run(main)
