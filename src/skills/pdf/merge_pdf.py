"""merge_pdf tool (PdfSkill): {file_paths: [...], output_path?} -> one PDF of all pages in the given order."""
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import existing, need, out_path, run


def main(a):
    from pypdf import PdfReader, PdfWriter  # here, so a missing package is reported as {"error"}
    paths = need(a, 'file_paths')
    if len(paths) < 2:
        raise ValueError('至少需要两个 PDF 文件')
    w = PdfWriter()
    for p in paths:
        for page in PdfReader(existing(p)).pages:
            w.add_page(page)
    path = out_path(a, 'merged', '.pdf')
    with open(path, 'wb') as f:
        w.write(f)
    return 'PDF 已合并（%d 个文件，共 %d 页），已保存到: %s' % (len(paths), len(w.pages), path)


run(main)
