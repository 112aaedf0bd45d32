"""read_xlsx tool (XlsxSkill): {file_path, sheet_name?} -> JSON {sheet_name, sheet_names, headers, rows}."""
import os, sys
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import existing, need, run


def main(a):
    from openpyxl import load_workbook  # here, so a missing package is reported as {"error"}
    wb = load_workbook(existing(need(a, 'file_path')), read_only=True, data_only=True)
    name = a.get('sheet_name')
    if name and name not in wb.sheetnames:
        raise ValueError('工作表不存在: %s（有: %s）' % (name, ', '.join(wb.sheetnames)))
    ws = wb[name] if name else wb.worksheets[0]
    rows = [['' if v is None else v for v in r] for r in ws.iter_rows(values_only=True)]
    return {'sheet_name': ws.title, 'sheet_names': wb.sheetnames, 'headers': rows[0] if rows else [], 'rows': rows[1:]}


run(main)
