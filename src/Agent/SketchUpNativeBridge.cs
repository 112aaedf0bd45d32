/*
 * Exposes the SketchUp plugin as a native tool bridge that a ToolRouter can call. ConnectAsync
 * runs a chain of gates: SketchUp must be running, the plugin port must be listening, the hello
 * reply must name the expected plugin, and the version must be at or above the required one. Only
 * then does it set the connected flag. RegisterTools registers ten tools whose handlers forward
 * each call by the same name to the plugin through SketchUpBridgeClient.CallToolAsync. Any failure
 * in a forwarded call clears the flag, so later calls return an error until ConnectAsync succeeds
 * again. GetToolDescriptions lists the same ten names with shorter text, kept separately from the
 * registered schemas.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    public sealed class SketchUpNativeBridge : INativeToolBridge, IDisposable
    {
        /// <summary>
        /// One client, and so one request lock, for all tools and the connect handshake, aimed at
        /// the installer's default port.
        /// </summary>
        private readonly SketchUpBridgeClient _client = new SketchUpBridgeClient(SketchUpMcpInstaller.DefaultMcpPort);
        /// <summary>
        /// Set to true only by ConnectAsync when every gate passes. Each failed gate, any failed
        /// tool call and Shutdown clear it. Every forwarded tool checks it at call time.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Version from the last hello reply. It is assigned before the version check and shown by
        /// GetStatusText only while connected.
        /// </summary>
        private string _pluginVersion = "";

        public string BridgeId => "sketchup";
        public string DisplayName => "SketchUp";
        public bool IsConnected => _connected;

        /// <summary>
        /// Available means only that a SketchUp process exists; the plugin is not checked.
        /// </summary>
        public bool IsApplicationAvailable()
        {
            return SketchUpMcpInstaller.IsSketchUpRunning();
        }

        /// <summary>
        /// Returns a status string instead of throwing for each failed gate; failure strings start
        /// with ERROR:. The cheap process and port checks come first, so no request is sent when
        /// SketchUp is absent or nothing listens on the port. If both hello and its health fallback
        /// throw, the exception reaches the caller.
        /// </summary>
        public async Task<string> ConnectAsync(CancellationToken cancellationToken)
        {
            if (!SketchUpMcpInstaller.IsSketchUpRunning())
            {
                _connected = false;
                return "ERROR: SketchUp is not running.";
            }

            if (!SketchUpMcpInstaller.IsAddonServerListening())
            {
                _connected = false;
                return "ERROR: SketchUp MCP plugin is not listening on port " + SketchUpMcpInstaller.DefaultMcpPort + ".";
            }

            JObject hello = await _client.HelloAsync(cancellationToken).ConfigureAwait(false);
            JObject result = hello["result"] as JObject;
            string plugin = result?["plugin"]?.ToString() ?? "";
            // Matched as a case-insensitive substring; a missing result or plugin field becomes an
            // empty string and fails the check.
            if (plugin.IndexOf(SketchUpBridgeClient.ExpectedPluginName, StringComparison.OrdinalIgnoreCase) < 0)
            {
                _connected = false;
                return "ERROR: The service on the SketchUp MCP port is not the DesignToolbox SketchUp plugin.";
            }

            _pluginVersion = result?["version"]?.ToString() ?? "";
            // A blank version fails here because IsPluginVersionSupported rejects text it cannot
            // parse; the message then shows it as unknown.
            if (!SketchUpMcpInstaller.IsPluginVersionSupported(_pluginVersion))
            {
                _connected = false;
                string found = string.IsNullOrWhiteSpace(_pluginVersion) ? "unknown" : _pluginVersion;
                return "ERROR: SketchUp MCP plugin is outdated (" + found + "). Reinstall the SketchUp MCP plugin from DesignToolbox, then restart SketchUp.";
            }

            _connected = true;
            return string.IsNullOrWhiteSpace(_pluginVersion)
                ? "Connected to SketchUp"
                : "Connected to SketchUp plugin " + _pluginVersion;
        }

        /// <summary>
        /// Arguments are forwarded exactly as given. These schemas only describe them to the
        /// caller; nothing in this class checks or converts them.
        /// </summary>
        public void RegisterTools(ToolRouter router)
        {
            RegisterForwardedTool(router,
                "get_scene_info",
                "Get a summary of the current SketchUp model, including units, entity counts, selected objects, materials, layers, and bounds.",
                ObjectSchema());
            RegisterForwardedTool(router,
                "get_selection",
                "Get currently selected SketchUp entities with ids, types, names, and bounds.",
                ObjectSchema());
            RegisterForwardedTool(router,
                "list_entities",
                "List top-level SketchUp entities. Use limit to avoid very large responses.",
                ObjectSchema(("limit", "integer", "Maximum number of entities to return. Defaults to 100.")));
            RegisterForwardedTool(router,
                "list_materials",
                "List materials in the current SketchUp model.",
                ObjectSchema());
            // Defaults named in the descriptions, such as [1, 1, 1], are not applied by this
            // class.
            RegisterForwardedTool(router,
                "create_box",
                "Create a box group in SketchUp. Dimensions are in the model's current units.",
                ObjectSchema(
                    ("name", "string", "Optional group name."),
                    ("position", "array", "Box origin [x, y, z]. Defaults to [0, 0, 0]."),
                    ("dimensions", "array", "Box dimensions [width, depth, height]. Defaults to [1, 1, 1]."),
                    ("material", "string", "Optional material name or color such as #ff0000.")));
            RegisterForwardedTool(router,
                "create_component",
                "Create a simple SketchUp component or group. Supports type=box or plane, position, dimensions, and optional material.",
                ObjectSchema(
                    ("type", "string", "Component type. Use box or plane."),
                    ("name", "string", "Optional component/group name."),
                    ("position", "array", "Position [x, y, z]."),
                    ("dimensions", "array", "Dimensions [width, depth, height]."),
                    ("material", "string", "Optional material name or color.")));
            // Every schema property is optional, so nothing here forces id to be supplied before
            // the call is forwarded.
            RegisterForwardedTool(router,
                "transform_component",
                "Move, scale, or rotate an entity by id.",
                ObjectSchema(
                    ("id", "string", "Entity id returned by get_selection/list_entities/create_box."),
                    ("position", "array", "Move entity center to [x, y, z]."),
                    ("scale", "array", "Scale factors [x, y, z]."),
                    ("rotation", "array", "Euler rotation degrees [x, y, z].")));
            RegisterForwardedTool(router,
                "set_material",
                "Apply a material or color to an entity by id.",
                ObjectSchema(
                    ("id", "string", "Entity id."),
                    ("material", "string", "Material name or color such as #3366ff.")));
            RegisterForwardedTool(router,
                "delete_component",
                "Delete an entity by id.",
                ObjectSchema(
                    ("id", "string", "Entity id to delete.")));
            RegisterForwardedTool(router,
                "export_scene",
                "Export the current SketchUp scene to a file. Defaults to skp in the temp directory.",
                ObjectSchema(
                    ("format", "string", "Export format, such as skp, obj, dae, or stl."),
                    ("path", "string", "Optional output file path.")));
        }

        /// <summary>
        /// A separate hand-written list; a tool added in RegisterTools appears here only if it is
        /// also added to this list.
        /// </summary>
        public List<NativeToolDefinition> GetToolDescriptions()
        {
            return new List<NativeToolDefinition>
            {
                new NativeToolDefinition { Name = "get_scene_info", Description = "Get current SketchUp model summary" },
                new NativeToolDefinition { Name = "get_selection", Description = "Get selected SketchUp entities" },
                new NativeToolDefinition { Name = "list_entities", Description = "List top-level SketchUp entities" },
                new NativeToolDefinition { Name = "list_materials", Description = "List SketchUp materials" },
                new NativeToolDefinition { Name = "create_box", Description = "Create a box group in SketchUp" },
                new NativeToolDefinition { Name = "create_component", Description = "Create a simple SketchUp component/group" },
                new NativeToolDefinition { Name = "transform_component", Description = "Move, rotate, or scale a SketchUp entity" },
                new NativeToolDefinition { Name = "set_material", Description = "Apply material to a SketchUp entity" },
                new NativeToolDefinition { Name = "delete_component", Description = "Delete a SketchUp entity" },
                new NativeToolDefinition { Name = "export_scene", Description = "Export the current SketchUp scene" }
            };
        }

        /// <summary>
        /// While connected it reports the stored plugin version; otherwise it does a fresh process
        /// check.
        /// </summary>
        public string GetStatusText()
        {
            if (IsConnected)
            {
                return string.IsNullOrWhiteSpace(_pluginVersion)
                    ? "SketchUp connected"
                    : "SketchUp connected: " + _pluginVersion;
            }
            return SketchUpMcpInstaller.IsSketchUpRunning() ? "SketchUp detected" : "SketchUp not running";
        }

        /// <summary>
        /// Clears the flag only; the client and its lock stay usable until Dispose.
        /// </summary>
        public void Shutdown()
        {
            _connected = false;
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        /// <summary>
        /// Wraps the parameters in a function-tool schema of the form {type: function, function:
        /// {name, description, parameters}} and registers a handler that captures name. The handler
        /// returns JSON text in every case: either the plugin's result, indented, or an object with
        /// a single error field.
        /// </summary>
        private void RegisterForwardedTool(ToolRouter router, string name, string description, JObject parameters)
        {
            JObject schema = new JObject
            {
                ["type"] = "function",
                ["function"] = new JObject
                {
                    ["name"] = name,
                    ["description"] = description,
                    ["parameters"] = parameters
                }
            };

            router.RegisterWithSchema(name, async (argsJson) =>
            {
                // Checked on each call, so a tool registered at startup forwards nothing until
                // ConnectAsync has succeeded.
                if (!IsConnected)
                {
                    return ErrorJson("Not connected to SketchUp. Open SketchUp, make sure the DesignToolbox SketchUp MCP plugin is installed and running, then reconnect.");
                }

                try
                {
                    JObject arguments = ParseArgs(argsJson);
                    // The handler receives only the argument text, so cancellation comes from
                    // AgentContext.CancellationToken.
                    JObject result = await _client.CallToolAsync(name, arguments, AgentContext.CancellationToken).ConfigureAwait(false);
                    return result.ToString(Newtonsoft.Json.Formatting.Indented);
                }
                catch (Exception ex)
                {
                    // Any failure marks the bridge disconnected, whether a timeout, a refused
                    // connection, an error reply or bad JSON, and later calls are refused until a
                    // reconnect.
                    _connected = false;
                    return ErrorJson("SketchUp tool call failed: " + ex.Message);
                }
            }, schema);
        }

        /// <summary>
        /// Blank text, malformed JSON and JSON that is not an object, such as an array, all become
        /// an empty object, so the tool is still forwarded, with no arguments.
        /// </summary>
        private static JObject ParseArgs(string argsJson)
        {
            if (string.IsNullOrWhiteSpace(argsJson))
            {
                return new JObject();
            }

            try
            {
                return JObject.Parse(argsJson);
            }
            catch
            {
                return new JObject();
            }
        }

        /// <summary>
        /// Builds {"error": message}; serialization escapes any quotes or control characters in the
        /// message.
        /// </summary>
        private static string ErrorJson(string message)
        {
            return new JObject { ["error"] = message }.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Turns (name, type, description) tuples into an object schema. For example, ("id",
        /// "string", "Entity id.") gives properties {id: {type: string, description: Entity id.}}
        /// and required []. The required list is always empty, so every parameter is optional. A
        /// repeated name keeps the last entry.
        /// </summary>
        private static JObject ObjectSchema(params (string name, string type, string description)[] properties)
        {
            JObject props = new JObject();
            foreach (var property in properties)
            {
                props[property.name] = new JObject
                {
                    ["type"] = property.type,
                    ["description"] = property.description
                };
            }

            return new JObject
            {
                ["type"] = "object",
                ["properties"] = props,
                ["required"] = new JArray()
            };
        }
    }
}
