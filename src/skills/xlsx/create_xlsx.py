"""create_xlsx tool (XlsxSkill): {sheet_name?, headers, rows, output_path?} -> workbook; prints its path.
Cells arrive as text; plain numbers among them are written as numbers."""
import os, re, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import need, out_path, run


def cell(v):
    if isinstance(v, str) and re.fullmatch(r'-?(0|[1-9]\d{0,14})(\.\d+)?', v.strip()):
        return float(v) if '.' in v else int(v)
    return v


def main(a):
    from openpyxl import Workbook  # here, so a missing package is reported as {"error"}
    from openpyxl.styles import Font
    headers, rows = need(a, 'headers'), a.get('rows') or []
    wb = Workbook()
    ws = wb.active
    ws.title = a.get('sheet_name') or 'Sheet1'
    ws.append(headers)
    for c in ws[1]:
        c.font = Font(bold=True)
    for r in rows:
        ws.append([cell(v) for v in r])
    path = out_path(a, 'xlsx', '.xlsx')
    wb.save(path)
    return 'Excel 表格已创建（%d 行数据），已保存到: %s' % (len(rows), path)


run(main)
