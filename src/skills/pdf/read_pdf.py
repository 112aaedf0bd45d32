"""read_pdf tool (PdfSkill): {file_path, page_range?} -> text of the pages ('1-5', '1,3,5'; default all)."""
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import existing, need, run


def pages(spec, n):
    if not str(spec or '').strip():
        return list(range(1, n + 1))
    out = []
    for part in str(spec).replace('，', ',').split(','):
        lo, _, hi = part.strip().partition('-')
        out += range(int(lo), int(hi or lo) + 1)
    out = [p for p in out if 1 <= p <= n]
    if not out:
        raise ValueError('页码范围无效: %s（共 %d 页）' % (spec, n))
    return out


def main(a):
    from pypdf import PdfReader  # here, so a missing package is reported as {"error"}
    r = PdfReader(existing(need(a, 'file_path')))
    n = len(r.pages)
    text = ['--- 第 %d 页 ---\n%s' % (p, (r.pages[p - 1].extract_text() or '').strip()) for p in pages(a.get('page_range'), n)]
    return '共 %d 页\n' % n + '\n'.join(text)


run(main)
