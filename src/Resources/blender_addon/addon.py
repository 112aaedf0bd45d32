"""STAND-IN for the Blender MCP add-on (outside code for Blender, which is not on these machines).
BlenderAddonInstaller copies this file into Blender's addons folder as blender_mcp/__init__.py. It serves the
add-on's JSON protocol ({"type", "params"} -> {"status": "success", "result"} or {"status": "error", "message"})
on 127.0.0.1:17654 with the commands the installer's check and the blender-mcp server ask for."""
import json, socket
import bpy

bl_info = {"name": "Blender MCP (stand-in)", "version": (0, 2, 0), "blender": (3, 0, 0), "category": "Interface"}
PORT = 17654
_server, _clients = None, []


def _scene_info(p):
    s = bpy.context.scene
    return {"name": s.name, "object_count": len(s.objects),
            "objects": [{"name": o.name, "type": o.type, "location": list(o.location)} for o in list(s.objects)[:20]]}


COMMANDS = {
    "get_capabilities": lambda p: {"protocol_version": 2, "addon_version": "0.2.0-stand-in", "commands": sorted(COMMANDS)},
    "get_scene_info": _scene_info,
    "get_sketchfab_status": lambda p: {"enabled": False, "message": "Sketchfab is not available in this stand-in"},
}


def _answer(cmd):
    fn = COMMANDS.get(cmd.get("type"))
    if fn is None:
        return {"status": "error", "message": "Unknown command type: %s" % cmd.get("type")}
    try:
        return {"status": "success", "result": fn(cmd.get("params") or {})}
    except Exception as e:
        return {"status": "error", "message": str(e)}


def _poll():
    """Runs on Blender's main thread (bpy.app.timers), so the commands may touch bpy."""
    if _server is None:
        return None
    try:
        c, _ = _server.accept()
        c.setblocking(False)
        _clients.append([c, b""])
    except BlockingIOError:
        pass
    for cl in list(_clients):
        try:
            data = cl[0].recv(65536)
            if not data:
                raise ConnectionError()
            cl[1] += data
            cmd = json.loads(cl[1].decode("utf-8"))
        except (BlockingIOError, ValueError):
            continue  # nothing new, or the JSON is not complete yet
        except OSError:
            cl[0].close()
            _clients.remove(cl)
            continue
        cl[1] = b""
        cl[0].sendall(json.dumps(_answer(cmd)).encode("utf-8"))
    return 0.1


def register():
    global _server
    _server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    _server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    _server.bind(("127.0.0.1", PORT))
    _server.listen(5)
    _server.setblocking(False)
    bpy.app.timers.register(_poll, persistent=True)


def unregister():
    global _server
    for c, _ in _clients:
        c.close()
    _clients.clear()
    if _server:
        _server.close()
        _server = None
