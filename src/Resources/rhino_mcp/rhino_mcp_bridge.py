# -*- coding: utf-8 -*-
"""STAND-IN for the RhinoMCP 1.0 bridge script (outside code for Rhino, which is not on these machines).
Run inside Rhino with -_RunPythonScript (IronPython 2.7 or Rhino 8's CPython); it serves the bridge's JSON
protocol ({"type", "params"} -> {"status": "success", "result"} or {"status": "error", "message"}) on
127.0.0.1:9876 for `python -m rhino_mcp.server`, with get_scene_info; other commands answer an error."""
import json, socket, threading

PORT = 9876


def get_scene_info(params):
    import Rhino
    doc = Rhino.RhinoDoc.ActiveDoc
    objs = list(doc.Objects)
    return {"name": doc.Name or "", "object_count": len(objs), "layers": [l.FullPath for l in doc.Layers][:50],
            "objects": [{"id": str(o.Id), "type": str(o.ObjectType), "layer": doc.Layers[o.Attributes.LayerIndex].FullPath} for o in objs[:20]]}


COMMANDS = {"get_scene_info": get_scene_info}


def answer(cmd):
    fn = COMMANDS.get(cmd.get("type"))
    if fn is None:
        return {"status": "error", "message": "Unknown command type: %s" % cmd.get("type")}
    try:
        return {"status": "success", "result": fn(cmd.get("params") or {})}
    except Exception as e:
        return {"status": "error", "message": str(e)}


def serve():
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(("127.0.0.1", PORT))
    srv.listen(5)
    while True:
        conn, _ = srv.accept()
        buf = b""
        try:
            while True:
                data = conn.recv(65536)
                if not data:
                    break
                buf += data
                try:
                    cmd = json.loads(buf.decode("utf-8"))
                except ValueError:
                    continue
                buf = b""
                conn.sendall(json.dumps(answer(cmd)).encode("utf-8"))
        except Exception as e:
            print("[rhino_mcp_bridge] %s" % e)
        conn.close()


t = threading.Thread(target=serve)
t.daemon = True
t.start()
print("RhinoMCP bridge (stand-in) listening on 127.0.0.1:%d" % PORT)
