"""Shared by the skill scripts, which ScriptExecutor runs as `python <script> <argsfile>`: the args file is a
UTF-8 JSON object of the tool's arguments; the result goes to stdout (UTF-8); a failure prints {"error": ...}
and exits 1."""
import json, os, sys, time, uuid

# The scripts put the skills folder on sys.path to import this module; it holds folders named like the packages
# (docx, pptx), which must not stand in for them, so it is taken off again.
sys.path[:] = [p for p in sys.path if os.path.abspath(p or '.') != os.path.dirname(os.path.abspath(__file__))]


def need(args, key):
    v = args.get(key)
    if v is None or v == '' or v == []:
        raise ValueError('缺少参数: ' + key)
    return v


def existing(path):
    path = os.path.abspath(os.path.expanduser(str(path)))
    if not os.path.isfile(path):
        raise ValueError('文件不存在: ' + path)
    return path


def out_path(args, prefix, ext):
    """output_path, or <program folder>/cache/<prefix>_<time>_<4 hex><ext> as PptxSkill names its output."""
    p = (args.get('output_path') or '').strip()
    if not p:
        base = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
        p = os.path.join(base, 'cache', '%s_%s_%s%s' % (prefix, time.strftime('%Y%m%d_%H%M%S'), uuid.uuid4().hex[:4], ext))
    p = os.path.abspath(os.path.expanduser(p))
    os.makedirs(os.path.dirname(p), exist_ok=True)
    return p


def _emit(text, code):
    sys.stdout.buffer.write(text.encode('utf-8'))
    sys.stdout.flush()
    sys.exit(code)


def run(main):
    try:
        with open(sys.argv[1], encoding='utf-8-sig') as f:
            args = json.load(f) or {}
        out = main(args)
        _emit(out if isinstance(out, str) else json.dumps(out, ensure_ascii=False, default=str), 0)
    except Exception as e:
        _emit(json.dumps({'error': str(e) or type(e).__name__}, ensure_ascii=False), 1)
