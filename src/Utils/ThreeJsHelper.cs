using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// Three.js 辅助类 - 用于在 WPF CefSharp 内嵌浏览器中加载 Three.js
    /// </summary>
    public static class ThreeJsHelper
    {
        /// <summary>
        /// Script text cached by Initialize. Each stays null when its file was missing, and
        /// GetInlineScripts then leaves that script out.
        /// </summary>
        private static string _cachedThreeJs;
        private static string _cachedOrbitControls;
        private static string _cachedGLTFLoader;
        private static string _cachedGLTFExporter;
        private static string _cachedOBJExporter;
        /// <summary>
        /// Set once every file read has been attempted, even if some files were absent. Only an
        /// exception leaves it false, so the next caller of GetInlineScripts, IsLoaded or
        /// GetCachedOBJExporterJs tries the whole read again.
        /// </summary>
        private static bool _isLoaded;
        /// <summary>
        /// 64 MiB (67,108,864 bytes) is the largest file TryGetLocalDataUrl will inline; base64
        /// turns that into about 89.5 million characters of data URL.
        /// </summary>
        private const long MaxDataUriFallbackBytes = 64L * 1024L * 1024L;

        // 初始化 Three.js 库
        public static void Initialize()
        {
            // Files are read only once per process; a file added after a successful run is not
            // picked up.
            if (_isLoaded) return;

            try
            {
                var basePath = Environment.CurrentDirectory + @"\threejs\";
                
                var threePath = basePath + "three.min.js";
                // A missing file is only traced; the other files are still read, and IsLoaded
                // reports the gap.
                if (System.IO.File.Exists(threePath))
                {
                    _cachedThreeJs = System.IO.File.ReadAllText(threePath, Encoding.UTF8);
                    Trace.WriteLine($"[ThreeJsHelper] 已加载 three.min.js ({_cachedThreeJs.Length} bytes)");
                }
                else
                {
                    Trace.WriteLine($"[ThreeJsHelper] 文件不存在: {threePath}");
                }

                var orbitPath = basePath + "OrbitControls.js";
                if (System.IO.File.Exists(orbitPath))
                {
                    _cachedOrbitControls = System.IO.File.ReadAllText(orbitPath, Encoding.UTF8);
                    Trace.WriteLine($"[ThreeJsHelper] 已加载 OrbitControls.js ({_cachedOrbitControls.Length} bytes)");
                }
                else
                {
                    Trace.WriteLine($"[ThreeJsHelper] 文件不存在: {orbitPath}");
                }

                var loaderPath = basePath + "GLTFLoader.js";
                if (System.IO.File.Exists(loaderPath))
                {
                    _cachedGLTFLoader = System.IO.File.ReadAllText(loaderPath, Encoding.UTF8);
                    Trace.WriteLine($"[ThreeJsHelper] 已加载 GLTFLoader.js ({_cachedGLTFLoader.Length} bytes)");
                }
                else
                {
                    Trace.WriteLine($"[ThreeJsHelper] 文件不存在: {loaderPath}");
                }

                var exporterPath = basePath + "GLTFExporter.js";
                if (System.IO.File.Exists(exporterPath))
                {
                    _cachedGLTFExporter = System.IO.File.ReadAllText(exporterPath, Encoding.UTF8);
                    Trace.WriteLine($"[ThreeJsHelper] 已加载 GLTFExporter.js ({_cachedGLTFExporter.Length} bytes)");
                }
                else
                {
                    Trace.WriteLine($"[ThreeJsHelper] 文件不存在: {exporterPath}");
                }

                var objExporterPath = basePath + "OBJExporter.js";
                if (System.IO.File.Exists(objExporterPath))
                {
                    _cachedOBJExporter = System.IO.File.ReadAllText(objExporterPath, Encoding.UTF8);
                    Trace.WriteLine($"[ThreeJsHelper] 已加载 OBJExporter.js ({_cachedOBJExporter.Length} bytes)");
                }
                else
                {
                    Trace.WriteLine($"[ThreeJsHelper] 文件不存在: {objExporterPath}");
                }

                // Reached only if no read threw, so a failure part way through keeps the earlier
                // caches but leaves the flag false.
                _isLoaded = true;
            }
            catch (Exception ex)
            {
                // The exception is swallowed; callers see the failure only through IsLoaded or
                // missing script tags.
                Trace.WriteLine($"[ThreeJsHelper] 初始化失败: {ex.Message}");
            }
        }

        // 获取内嵌的 Three.js 脚本标签
        public static string GetInlineScripts(bool includeExporter = false, bool includeOBJExporter = false)
        {
            // Loads lazily, so a template can be built without an explicit Initialize call.
            if (!_isLoaded) Initialize();

            var sb = new StringBuilder();
            // The core library is emitted first so the OrbitControls and GLTFLoader scripts that
            // follow run after THREE already exists.
            if (!string.IsNullOrEmpty(_cachedThreeJs))
            {
                sb.Append("<script>");
                sb.Append(_cachedThreeJs);
                sb.Append("</script>");
            }
            if (!string.IsNullOrEmpty(_cachedOrbitControls))
            {
                sb.Append("<script>");
                sb.Append(_cachedOrbitControls);
                sb.Append("</script>");
            }
            if (!string.IsNullOrEmpty(_cachedGLTFLoader))
            {
                sb.Append("<script>");
                sb.Append(_cachedGLTFLoader);
                sb.Append("</script>");
            }

            // The exporters are optional: the GLB viewer omits them, and the OBJ/MTL viewer asks
            // only for the glTF exporter.
            if (includeExporter && !string.IsNullOrEmpty(_cachedGLTFExporter))
            {
                sb.Append("<script>");
                sb.Append(_cachedGLTFExporter);
                sb.Append("</script>");
            }

            if (includeOBJExporter && !string.IsNullOrEmpty(_cachedOBJExporter))
            {
                sb.Append("<script>");
                sb.Append(_cachedOBJExporter);
                sb.Append("</script>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// True only when the three scripts every viewer needs are cached; the two exporter scripts
        /// are not checked.
        /// </summary>
        public static bool IsLoaded
        {
            get
            {
                if (!_isLoaded) Initialize();
                return !string.IsNullOrEmpty(_cachedThreeJs) &&
                       !string.IsNullOrEmpty(_cachedOrbitControls) &&
                       !string.IsNullOrEmpty(_cachedGLTFLoader);
            }
        }

        public static string GetRenderLoopControlScript()
        {
            // Declares page globals shared with the templates' animate function. A 66 ms interval
            // caps drawing at about 15 frames per second. Pause clears the flag and cancels the
            // pending frame; resume restarts the loop by calling animate, so the page must define
            // it. __dtShouldRender renders on the first call and then, for example with the last
            // render at 1000 ms, skips t=1050 and renders at t=1070.
            return "var __dtAnimationFrame=0,__dtRenderActive=true,__dtLastRender=0,__dtFrameInterval=66;" +
                   "window.__dtPause3D=function(){__dtRenderActive=false;if(__dtAnimationFrame){cancelAnimationFrame(__dtAnimationFrame);__dtAnimationFrame=0;}};" +
                   "window.__dtResume3D=function(){if(__dtRenderActive)return;__dtRenderActive=true;__dtLastRender=0;animate();};" +
                   "function __dtShouldRender(t){t=t||performance.now();if(!__dtLastRender||t-__dtLastRender>=__dtFrameInterval){__dtLastRender=t;return true;}return false;}";
        }

        // 暂停预览页面内置的 RAF 渲染循环
        public static void PauseBrowserRendering(ChromiumWebBrowser browser)
        {
            // The guard makes this a no-op on pages built without the render-loop control script.
            ExecuteBrowserScript(browser, "if(window.__dtPause3D)window.__dtPause3D();");
        }

        public static void ResumeBrowserRendering(ChromiumWebBrowser browser)
        {
            ExecuteBrowserScript(browser, "if(window.__dtResume3D)window.__dtResume3D();");
        }

        /// <summary>
        /// Pauses the page loop first and then disposes the browser on its dispatcher thread. When
        /// called from another thread it queues itself and returns, so the browser is disposed
        /// later, and the queued call sends the pause script a second time. Failures are traced,
        /// not thrown.
        /// </summary>
        public static void DisposeBrowser(ChromiumWebBrowser browser)
        {
            if (browser == null) return;
            PauseBrowserRendering(browser);
            try
            {
                if (browser.Dispatcher != null && !browser.Dispatcher.CheckAccess())
                {
                    browser.Dispatcher.BeginInvoke(new Action(() => DisposeBrowser(browser)));
                    return;
                }

                browser.Dispose();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ThreeJsHelper] 释放浏览器失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the script on the browser's dispatcher thread. From any other thread the call is
        /// queued with BeginInvoke and returns before the script runs, so callers cannot rely on it
        /// having run. Exceptions are traced and dropped.
        /// </summary>
        private static void ExecuteBrowserScript(ChromiumWebBrowser browser, string script)
        {
            if (browser == null) return;

            try
            {
                if (browser.Dispatcher != null && !browser.Dispatcher.CheckAccess())
                {
                    browser.Dispatcher.BeginInvoke(new Action(() => ExecuteBrowserScript(browser, script)));
                    return;
                }

                browser.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ThreeJsHelper] 执行浏览器脚本失败: {ex.Message}");
            }
        }

        // 基础 GLB 查看器模板
        public static string GetBasicGlbViewerHtml(string waitingText, string loadingText, string failedText)
        {
            // The waiting text goes straight into HTML markup, so it is HTML-encoded. The other
            // two texts go into JavaScript, so JsonConvert.ToString turns them into quoted string
            // literals.
            var waiting = WebUtility.HtmlEncode(waitingText ?? "Waiting...");
            var loadingJs = JsonConvert.ToString(loadingText ?? "Loading...");
            var failedJs = JsonConvert.ToString(failedText ?? "Load failed");

            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><style>");
            sb.Append("html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#e9e9e9}");
            sb.Append("#loading{position:absolute;top:50%;left:50%;transform:translate(-50%,-50%);color:#333;font-family:Arial,sans-serif;font-size:14px;text-align:center;z-index:10}");
            sb.Append(".spinner{border:3px solid #f3f3f3;border-top:3px solid #3498db;border-radius:50%;width:30px;height:30px;animation:spin 1s linear infinite;margin:0 auto 10px}");
            sb.Append("@keyframes spin{0%{transform:rotate(0deg)}100%{transform:rotate(360deg)}}");
            sb.Append("</style></head><body>");
            sb.Append("<div id='loading'><div class='spinner'></div><div>" + waiting + "</div></div>");
            // Only the core scripts are inlined here, without the exporters, so this page can post
            // thumbnails but cannot export GLB.
            sb.Append(GetInlineScripts());
            sb.Append("<script>");
            sb.Append("var scene,camera,renderer,controls,currentModel;");
            sb.Append("var loadingText=" + loadingJs + ",failedText=" + failedJs + ";");
            // preserveDrawingBuffer keeps the last frame readable, so postThumb's toDataURL does
            // not return a blank image. The pixel ratio is capped at 1 to keep high-DPI screens
            // from rendering at double size.
            sb.Append("function init(){scene=new THREE.Scene();scene.background=new THREE.Color(0xe9e9e9);camera=new THREE.PerspectiveCamera(45,window.innerWidth/window.innerHeight,0.01,10000);camera.position.set(0,1.5,4);renderer=new THREE.WebGLRenderer({antialias:true,preserveDrawingBuffer:true});renderer.setPixelRatio(Math.min(window.devicePixelRatio||1,1.0));renderer.setSize(window.innerWidth,window.innerHeight);document.body.appendChild(renderer.domElement);controls=new THREE.OrbitControls(camera,renderer.domElement);controls.enableDamping=true;scene.add(new THREE.HemisphereLight(0xffffff,0x666666,1.2));var d=new THREE.DirectionalLight(0xffffff,1.4);d.position.set(3,6,4);scene.add(d);window.addEventListener('resize',function(){camera.aspect=window.innerWidth/window.innerHeight;camera.updateProjectionMatrix();renderer.setSize(window.innerWidth,window.innerHeight);});}");
            sb.Append(GetRenderLoopControlScript());
            // requestAnimationFrame is scheduled before the throttle check, so the loop keeps
            // running while only every 66 ms or so a frame is actually drawn.
            sb.Append("function animate(t){if(!__dtRenderActive)return;__dtAnimationFrame=requestAnimationFrame(animate);if(!__dtShouldRender(t))return;if(controls)controls.update();if(renderer&&scene&&camera)renderer.render(scene,camera);}");
            sb.Append("function getErr(e){if(!e)return 'unknown error';if(e.message)return e.message;if(e.type)return e.type;if(e.target&&typeof e.target.status!=='undefined')return 'status '+e.target.status;return String(e);}");
            sb.Append("function showLoading(text){var el=document.getElementById('loading');el.style.display='block';el.innerHTML='<div class=spinner></div><div>'+text+'</div>';}");
            sb.Append("function showFailed(msg){var el=document.getElementById('loading');el.style.display='block';el.innerHTML='<div style=color:#ff6b6b>'+failedText+'</div><div style=\"font-size:11px;color:#777;margin-top:6px;max-width:280px;word-break:break-word;\">'+msg+'</div>';}");
            // Accepts one URL or an array and returns the first entry that is non-empty and
            // differs from the URL that just failed, together with what is left. For example, with
            // ['a','b'] and current 'a' it returns {url:'b', rest:[]}, and with an empty list it
            // returns null.
            sb.Append("function nextFallback(fallbackUrl,currentUrl){var list=Array.isArray(fallbackUrl)?fallbackUrl.slice():(fallbackUrl?[fallbackUrl]:[]);while(list.length){var next=list.shift();if(next&&next!==currentUrl)return{url:next,rest:list};}return null;}");
            // Skips objects with an empty bounding box (min is Infinity). The distance is half the
            // largest size divided by tan(fov/2), times 1.8. For a 2-unit model and 45° that is
            // 1/0.414×1.8 ≈ 4.35, giving near ≈ 0.0435 and far 1000.
            sb.Append("function fitCamera(obj){var box=new THREE.Box3().setFromObject(obj);if(!isFinite(box.min.x))return;var size=box.getSize(new THREE.Vector3());var center=box.getCenter(new THREE.Vector3());var maxDim=Math.max(size.x,size.y,size.z)||1;var fov=camera.fov*Math.PI/180;var dist=Math.abs(maxDim/2/Math.tan(fov/2))*1.8;camera.position.set(center.x+dist*0.35,center.y+dist*0.25,center.z+dist);camera.near=Math.max(dist/100,0.01);camera.far=Math.max(dist*100,1000);camera.updateProjectionMatrix();controls.target.copy(center);controls.update();}");
            sb.Append("function postThumb(){if(window.CefSharp&&window.CefSharp.PostMessage){try{window.CefSharp.PostMessage(renderer.domElement.toDataURL('image/png'));}catch(e){console.warn('thumbnail failed',e);}}}");
            // Replaces any previous model, fits the camera and hides the overlay. Progress is
            // shown as a percentage only when the total size is known. On failure it retries with
            // the next fallback, passing on the rest of the list, and shows the error only when
            // none is left. With isExport set, a PNG thumbnail is posted to the host 300 ms after
            // the load.
            sb.Append("function load_model(url,isExport,fallbackUrl){showLoading(loadingText);var loader=new THREE.GLTFLoader();loader.load(url,function(gltf){if(currentModel)scene.remove(currentModel);currentModel=gltf.scene;scene.add(currentModel);fitCamera(currentModel);document.getElementById('loading').style.display='none';if(isExport)setTimeout(postThumb,300);},function(xhr){if(xhr.total>0){var p=Math.round(xhr.loaded/xhr.total*100);showLoading(p+'%');}},function(err){var msg=getErr(err);console.error('Model load failed:',url,msg,err);var fb=nextFallback(fallbackUrl,url);if(fb){console.warn('Retrying fallback model URL:',fb.url);load_model(fb.url,isExport,fb.rest);return;}showFailed(msg);});}");
            sb.Append("init();animate();");
            sb.Append("</script></body></html>");

            return sb.ToString();
        }

        // 基础 OBJ + MTL 查看器模板（自定义解析器，支持 data: 内嵌贴图）
        public static string GetObjMtlViewerHtml(string waitingText, string loadingText, string failedText)
        {
            var waiting = WebUtility.HtmlEncode(waitingText ?? "Waiting...");
            var loadingJs = JsonConvert.ToString(loadingText ?? "Loading...");
            var failedJs = JsonConvert.ToString(failedText ?? "Load failed");

            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><style>");
            sb.Append("html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#e9e9e9}");
            sb.Append("#loading{position:absolute;top:50%;left:50%;transform:translate(-50%,-50%);color:#333;font-family:Arial,sans-serif;font-size:14px;text-align:center;z-index:10}");
            sb.Append(".spinner{border:3px solid #f3f3f3;border-top:3px solid #3498db;border-radius:50%;width:30px;height:30px;animation:spin 1s linear infinite;margin:0 auto 10px}");
            sb.Append("@keyframes spin{0%{transform:rotate(0deg)}100%{transform:rotate(360deg)}}");
            sb.Append("</style></head><body>");
            sb.Append("<div id='loading'><div class='spinner'></div><div>" + waiting + "</div></div>");
            // The glTF exporter is included so exportGlb can turn the parsed OBJ scene into a GLB
            // for the host.
            sb.Append(GetInlineScripts(includeExporter: true));
            sb.Append("<script>");
            // __dtTexPending counts texture loads still in flight for waitTexThenExport. When
            // __dtTexDataUri is set by load_model, it replaces every material's diffuse map.
            sb.Append("var scene,camera,renderer,controls,currentModel,__dtTexPending=0,__dtTexDataUri=null;var loadingText=" + loadingJs + ",failedText=" + failedJs + ";");
            sb.Append("function init(){scene=new THREE.Scene();scene.background=new THREE.Color(0xe9e9e9);camera=new THREE.PerspectiveCamera(45,window.innerWidth/window.innerHeight,0.01,10000);camera.position.set(0,1.5,4);renderer=new THREE.WebGLRenderer({antialias:true,preserveDrawingBuffer:true});renderer.setPixelRatio(Math.min(window.devicePixelRatio||1,1.0));renderer.setSize(window.innerWidth,window.innerHeight);document.body.appendChild(renderer.domElement);controls=new THREE.OrbitControls(camera,renderer.domElement);controls.enableDamping=true;scene.add(new THREE.HemisphereLight(0xffffff,0x666666,1.1));var d=new THREE.DirectionalLight(0xffffff,1.3);d.position.set(3,6,4);scene.add(d);window.addEventListener('resize',function(){camera.aspect=window.innerWidth/window.innerHeight;camera.updateProjectionMatrix();renderer.setSize(window.innerWidth,window.innerHeight);});}");
            sb.Append(GetRenderLoopControlScript());
            sb.Append("function animate(t){if(!__dtRenderActive)return;__dtAnimationFrame=requestAnimationFrame(animate);if(!__dtShouldRender(t))return;if(controls)controls.update();if(renderer&&scene&&camera)renderer.render(scene,camera);}");
            sb.Append("function showLoading(text){var el=document.getElementById('loading');el.style.display='block';el.innerHTML='<div class=spinner></div><div>'+text+'</div>';}");
            sb.Append("function showFailed(msg){var el=document.getElementById('loading');el.style.display='block';el.innerHTML='<div style=color:#ff6b6b>'+failedText+'</div><div style=\"font-size:11px;color:#777;margin-top:6px;max-width:280px;word-break:break-word;\">'+msg+'</div>';}");
            sb.Append("function nextFallback(fallbackUrl,currentUrl){var list=Array.isArray(fallbackUrl)?fallbackUrl.slice():(fallbackUrl?[fallbackUrl]:[]);while(list.length){var next=list.shift();if(next&&next!==currentUrl)return{url:next,rest:list};}return null;}");
            // Uses no-store so an edited file on disk is fetched again, and turns non-2xx
            // responses into rejections so load_model's fallback path runs.
            sb.Append("function fetchText(url){return fetch(url,{cache:'no-store'}).then(function(r){if(!r.ok)throw new Error('HTTP '+r.status+' '+url);return r.text();});}");
            sb.Append("function baseUrl(url){var i=url.lastIndexOf('/');return i>=0?url.substring(0,i+1):'';}");
            sb.Append("function resolveUrl(base,path){if(!path)return path;if(/^data:|^[a-z]+:\\/\\//i.test(path))return path;return base+path.replace(/^\\.\\//,'');}");
            
            // Statements before the first newmtl are ignored. Kd floats become a 0xRRGGBB number,
            // so 1 0.5 0 gives 0xFF8000 (0.5×255 rounds to 128). map_Kd joins all remaining tokens
            // so paths with spaces survive, while the roughness, metalness and normal entries take
            // only the last token, skipping any options before the path.
            sb.Append("function parseMtl(text,base){var mats={},cur=null;function last(a){return a[a.length-1];}text.split(/\\r?\\n/).forEach(function(line){line=line.trim();if(!line||line[0]==='#')return;var p=line.split(/\\s+/),cmd=p.shift();if(cmd==='newmtl'){cur={name:p.join(' '),color:0xcccccc,map:null,roughMap:null,metalMap:null,normalMap:null};mats[cur.name]=cur;}else if(cur&&cmd==='Kd'&&p.length>=3){cur.color=(Math.round(parseFloat(p[0])*255)<<16)+(Math.round(parseFloat(p[1])*255)<<8)+Math.round(parseFloat(p[2])*255);}else if(cur&&cmd==='map_Kd'){cur.map=resolveUrl(base,p.join(' '));}else if(cur&&(cmd==='map_Pr'||cmd==='map_pr')){cur.roughMap=resolveUrl(base,last(p));}else if(cur&&(cmd==='map_Pm'||cmd==='map_pm')){cur.metalMap=resolveUrl(base,last(p));}else if(cur&&(cmd==='norm'||cmd==='map_Bump'||cmd==='bump'||cmd==='map_bump'||cmd==='map_Kn')){cur.normalMap=resolveUrl(base,last(p));}});return mats;}");
            
            // OBJ indices count from 1, and negative ones count back from the end: idx('1',n) is 0
            // and idx('-1',10) is 9.
            sb.Append("function idx(i,len){var n=parseInt(i,10);return n<0?len+n:n-1;}");
            
            // Each material is double-sided MeshStandardMaterial. Every texture raises the pending
            // count and lowers it exactly once on success or failure. data: URIs go through
            // TextureLoader; other URLs are fetched as blobs and scaled so the longer side is at
            // most 1024, so 4096×2048 becomes 1024×512. Roughness and metalness are set to 1 when
            // their maps exist so the map values are used unchanged.
            sb.Append(@"function matFrom(def){
                var opts={color:def&&typeof def.color==='number'?def.color:0xcccccc,side:THREE.DoubleSide};
                function tl(u){
                    __dtTexPending++;
                    function done(){if(__dtTexPending>0)__dtTexPending--;}
                    if(u&&u.indexOf('data:')===0){
                        var dt=new THREE.TextureLoader().load(u,function(){done();},undefined,function(){console.warn('texture load failed',u);done();});
                        dt.flipY=true;return dt;
                    }
                    var tex=new THREE.Texture();tex.flipY=true;
                    fetch(u,{cache:'no-store'}).then(function(r){if(!r.ok)throw new Error('HTTP '+r.status);return r.blob();}).then(function(b){
                        var im=new Image();
                        im.onload=function(){
                            var MAX=1024,w=im.width||MAX,h=im.height||MAX,s=Math.min(1,MAX/Math.max(w,h));
                            if(s<1){var c=document.createElement('canvas');c.width=Math.max(1,Math.round(w*s));c.height=Math.max(1,Math.round(h*s));c.getContext('2d').drawImage(im,0,0,c.width,c.height);tex.image=c;}
                            else{tex.image=im;}
                            tex.needsUpdate=true;try{URL.revokeObjectURL(im.src);}catch(e){}done();
                        };im.onerror=function(){done();};im.src=URL.createObjectURL(b);
                    }).catch(function(e){console.warn('texture load failed',u,e);done();});
                    return tex;
                }
                if(def){try{
                    if(def.map)opts.map=tl(__dtTexDataUri||def.map);
                    if(def.roughMap){opts.roughnessMap=tl(def.roughMap);opts.roughness=1;}
                    if(def.metalMap){opts.metalnessMap=tl(def.metalMap);opts.metalness=1;}
                    if(def.normalMap)opts.normalMap=tl(def.normalMap);
                }catch(e){console.warn('texture load failed',e);}}
                return new THREE.MeshStandardMaterial(opts);
            }");
            
            // Faces are split into a fan of triangles, so p0 p1 p2 p3 becomes (0,1,2) and (0,2,3),
            // and the triangles are grouped by the active usemtl name into non-indexed geometry. A
            // missing vertex becomes the origin. UVs and normals are attached only when every
            // vertex has one (for example 6 UV values for 9 position values); otherwise normals
            // are computed.
            sb.Append(@"function parseObj(text,mats){var vs=[],vts=[],vns=[],groups={},active='default';function g(n){if(!groups[n])groups[n]={pos:[],uv:[],nor:[]};return groups[n];}text.split(/\r?\n/).forEach(function(line){line=line.trim();if(!line||line[0]==='#')return;var p=line.split(/\s+/),cmd=p.shift();if(cmd==='v')vs.push([parseFloat(p[0]),parseFloat(p[1]),parseFloat(p[2])]);else if(cmd==='vt')vts.push([parseFloat(p[0]),parseFloat(p[1])]);else if(cmd==='vn')vns.push([parseFloat(p[0]),parseFloat(p[1]),parseFloat(p[2])]);else if(cmd==='usemtl')active=p.join(' ')||'default';else if(cmd==='f'&&p.length>=3){for(var k=1;k<p.length-1;k++){[p[0],p[k],p[k+1]].forEach(function(tok){var a=tok.split('/'),v=vs[idx(a[0],vs.length)]||[0,0,0],uv=a[1]?vts[idx(a[1],vts.length)]:null,n=a[2]?vns[idx(a[2],vns.length)]:null,gr=g(active);gr.pos.push(v[0],v[1],v[2]);if(uv)gr.uv.push(uv[0],uv[1]);if(n)gr.nor.push(n[0],n[1],n[2]);});}}});var root=new THREE.Group();Object.keys(groups).forEach(function(name){var gr=groups[name];if(!gr.pos.length)return;var geo=new THREE.BufferGeometry();geo.setAttribute('position',new THREE.Float32BufferAttribute(gr.pos,3));if(gr.uv.length===gr.pos.length/3*2)geo.setAttribute('uv',new THREE.Float32BufferAttribute(gr.uv,2));if(gr.nor.length===gr.pos.length)geo.setAttribute('normal',new THREE.Float32BufferAttribute(gr.nor,3));else geo.computeVertexNormals();root.add(new THREE.Mesh(geo,matFrom(mats[name])));});return root;}");
            
            sb.Append("function fitCamera(obj){var box=new THREE.Box3().setFromObject(obj);if(!isFinite(box.min.x))return;var size=box.getSize(new THREE.Vector3());var center=box.getCenter(new THREE.Vector3());var maxDim=Math.max(size.x,size.y,size.z)||1;var fov=camera.fov*Math.PI/180;var dist=Math.abs(maxDim/2/Math.tan(fov/2))*1.8;camera.position.set(center.x+dist*0.35,center.y+dist*0.25,center.z+dist);camera.near=Math.max(dist/100,0.01);camera.far=Math.max(dist*100,1000);camera.updateProjectionMatrix();controls.target.copy(center);controls.update();}");
            // Converts 32,768 bytes per String.fromCharCode.apply call, so a large buffer does not
            // exceed the argument count a single call can take.
            sb.Append("function toBase64(buffer){var bytes=new Uint8Array(buffer),bin='',chunk=0x8000;for(var i=0;i<bytes.length;i+=chunk){bin+=String.fromCharCode.apply(null,bytes.subarray(i,i+chunk));}return btoa(bin);}");
            // Needs the CefSharp bridge and the inlined exporter, otherwise it returns silently.
            // Binary mode yields an ArrayBuffer, which is posted to the host as base64.
            sb.Append("function exportGlb(){if(!window.CefSharp||!window.CefSharp.PostMessage||!THREE.GLTFExporter)return;try{new THREE.GLTFExporter().parse(currentModel,function(result){if(result instanceof ArrayBuffer)window.CefSharp.PostMessage(toBase64(result));},function(e){console.warn('export failed',e);},{binary:true});}catch(e){console.warn('export failed',e);}}");
            // Called with 50 tries, it checks every 200 ms, about 10 seconds in all, and exports
            // once no textures are pending or the tries run out, whichever comes first.
            sb.Append("function waitTexThenExport(tries){if(__dtTexPending<=0||tries<=0){setTimeout(exportGlb,120);}else{setTimeout(function(){waitTexThenExport(tries-1);},200);}}");
            
            // An MTL failure is tolerated: it is treated as an empty file, so the meshes fall back
            // to grey. Only an OBJ failure triggers a retry, which uses the MTL fallback or the
            // original MTL and passes null as the next MTL fallback. The texture base comes from
            // the MTL URL, or from the OBJ URL when there is none.
            sb.Append("function load_model(objUrl,mtlUrl,isExport,objFallbackUrl,mtlFallbackUrl,texDataUri){__dtTexDataUri=texDataUri||null;showLoading(loadingText);var base=baseUrl(mtlUrl||objUrl);Promise.all([fetchText(objUrl),mtlUrl?fetchText(mtlUrl).catch(function(e){console.warn('MTL load failed',e);return '';}):Promise.resolve('')]).then(function(parts){if(currentModel)scene.remove(currentModel);var mats=parseMtl(parts[1],base);currentModel=parseObj(parts[0],mats);scene.add(currentModel);fitCamera(currentModel);document.getElementById('loading').style.display='none';if(isExport)waitTexThenExport(50);}).catch(function(err){var msg=err&&err.message?err.message:String(err);console.error('OBJ model load failed:',objUrl,msg,err);var fb=nextFallback(objFallbackUrl,objUrl);if(fb){load_model(fb.url,mtlFallbackUrl||mtlUrl,isExport,fb.rest,null,texDataUri);return;}showFailed(msg);});}");
            sb.Append("init();animate();");
            sb.Append("</script></body></html>");

            return sb.ToString();
        }

        // 加载模型的 JS 函数调用
        public static bool TryLoadModel(ChromiumWebBrowser browser, string localFile, string remoteUrl, bool includeExportArgument = true)
        {
            try
            {
                // Uses the array overload so every fallback reaches the page, not just the first.
                if (!TryGetModelUrl(localFile, remoteUrl, out var url, out string[] fallbackUrls))
                {
                    return false;
                }

                Trace.WriteLine($"[ThreeJsHelper] 加载模型: {url}");
                // The export flag is always sent as false here; includeExportArgument only decides
                // whether that slot is present.
                ExecuteLoadModel(browser, url, includeExportArgument, false, fallbackUrls);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ThreeJsHelper] 加载模型失败: {ex.Message}");
                return false;
            }
        }

        public static bool TryLoadLocalModel(ChromiumWebBrowser browser, string localFile, bool includeExportArgument = true)
        {
            if (browser == null) return false;

            try
            {
                if (!TryGetLocalModelUrl(localFile, out var url, out var fallbackUrl))
                {
                    return false;
                }

                Trace.WriteLine($"[ThreeJsHelper] 加载本地模型: {localFile}");
                ExecuteLoadModel(browser, url, includeExportArgument, false, fallbackUrl);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ThreeJsHelper] 加载本地模型失败: {ex.Message}");
                return false;
            }
        }

        public static bool TryGetModelUrl(string localFile, string remoteUrl, out string modelUrl)
        {
            return TryGetModelUrl(localFile, remoteUrl, out modelUrl, out string _);
        }

        /// <summary>
        /// Returns a JSON array with the primary URL first, followed by the fallbacks. Null is
        /// passed as the primary to BuildFallbackUrls so the primary is kept rather than filtered
        /// out, while duplicates are still dropped. With no usable URL the result is [].
        /// </summary>
        public static string GetModelFallbackArgument(string localFile, string remoteUrl)
        {
            if (!TryGetModelUrl(localFile, remoteUrl, out var primaryUrl, out string[] fallbackUrls))
            {
                return "[]";
            }

            var urls = new List<string>();
            urls.Add(primaryUrl);
            if (fallbackUrls != null) urls.AddRange(fallbackUrls);
            return JsonConvert.SerializeObject(BuildFallbackUrls(null, urls.ToArray()));
        }

        public static bool TryGetModelUrl(string localFile, string remoteUrl, out string modelUrl, out string fallbackUrl)
        {
            var exists = TryGetModelUrl(localFile, remoteUrl, out modelUrl, out string[] fallbackUrls);
            // Keeps only the first fallback; the array overload always sets an array, never null,
            // so Length is safe.
            fallbackUrl = fallbackUrls.Length > 0 ? fallbackUrls[0] : null;
            return exists;
        }

        /// <summary>
        /// A local file wins. Its fallbacks are its data URL and the remote URL, with empties, the
        /// primary and duplicates removed. If the local lookup throws, for example on a read error,
        /// it is traced and the remote URL is used with no fallbacks. The method returns false only
        /// when there is neither a readable local file nor a remote URL.
        /// </summary>
        public static bool TryGetModelUrl(string localFile, string remoteUrl, out string modelUrl, out string[] fallbackUrls)
        {
            // Set first so the out array is never null, even on the exception path.
            fallbackUrls = new string[0];
            try
            {
                if (TryGetLocalModelUrl(localFile, out modelUrl, out var dataUrl))
                {
                    fallbackUrls = BuildFallbackUrls(modelUrl, new string[] { dataUrl, remoteUrl });
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ThreeJsHelper] 获取模型 URL 失败: {ex.Message}");
            }

            if (!string.IsNullOrEmpty(remoteUrl))
            {
                modelUrl = remoteUrl;
                fallbackUrls = new string[0];
                return true;
            }

            modelUrl = null;
            return false;
        }

        public static bool TryGetLocalModelUrl(string localFile, out string modelUrl)
        {
            return TryGetLocalModelUrl(localFile, out modelUrl, out _);
        }

        public static bool TryGetLocalModelUrl(string localFile, out string modelUrl, out string fallbackUrl)
        {
            modelUrl = null;
            fallbackUrl = null;

            if (string.IsNullOrEmpty(localFile) || !File.Exists(localFile))
            {
                return false;
            }

            if (TryGetLocalSchemeUrl(localFile, out modelUrl))
            {
                TryGetLocalDataUrl(localFile, out fallbackUrl);
                return true;
            }

            return TryGetLocalDataUrl(localFile, out modelUrl);
        }

        public static bool TryLoadRemoteModel(ChromiumWebBrowser browser, string remoteUrl, bool includeExportArgument = true)
        {
            if (browser == null || string.IsNullOrEmpty(remoteUrl)) return false;

            try
            {
                Trace.WriteLine($"[ThreeJsHelper] 加载远程模型: {remoteUrl}");
                // A remote load gets an empty fallback list; any retry is left to the page.
                ExecuteLoadModel(browser, remoteUrl, includeExportArgument, false, new string[0]);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ThreeJsHelper] 加载远程模型失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Wraps the single fallback in an array first; ExecuteLoadModel filters it again, which
        /// does no harm because filtering twice gives the same list.
        /// </summary>
        public static void LoadModel(ChromiumWebBrowser browser, string modelUrl, bool includeExportArgument = true, bool exportArgument = false, string fallbackUrl = null)
        {
            ExecuteLoadModel(browser, modelUrl, includeExportArgument, exportArgument, BuildFallbackUrls(modelUrl, fallbackUrl));
        }

        /// <summary>
        /// Targets the OBJ/MTL viewer's six-argument load_model. Each value is JSON-encoded into a
        /// JavaScript literal, and the script is sent directly with ExecuteScriptAsync rather than
        /// through ExecuteBrowserScript's dispatcher check.
        /// </summary>
        public static void LoadObjMtlModel(ChromiumWebBrowser browser, string objUrl, string mtlUrl, bool exportArgument, string objFallbackUrl = null, string mtlFallbackUrl = null, string texDataUri = null)
        {
            var objJs = JsonConvert.ToString(objUrl);
            var mtlJs = JsonConvert.ToString(mtlUrl);
            var objFbJs = JsonConvert.ToString(objFallbackUrl);
            var mtlFbJs = JsonConvert.ToString(mtlFallbackUrl);
            var exportJs = exportArgument.ToString().ToLowerInvariant();
            var texDataJs = JsonConvert.ToString(texDataUri);
            browser.ExecuteScriptAsync("load_model(" + objJs + "," + mtlJs + "," + exportJs + "," + objFbJs + "," + mtlFbJs + "," + texDataJs + ")");
        }

        private static void ExecuteLoadModel(ChromiumWebBrowser browser, string modelUrl, bool includeExportArgument, bool exportArgument, string fallbackUrl)
        {
            ExecuteLoadModel(browser, modelUrl, includeExportArgument, exportArgument, BuildFallbackUrls(modelUrl, fallbackUrl));
        }

        /// <summary>
        /// With includeExportArgument the call is load_model(url, export, [fallbacks]); without it
        /// the fallback array becomes the second argument. The list is filtered against the primary
        /// once more before it is serialized.
        /// </summary>
        private static void ExecuteLoadModel(ChromiumWebBrowser browser, string modelUrl, bool includeExportArgument, bool exportArgument, string[] fallbackUrls)
        {
            var urlJs = JsonConvert.ToString(modelUrl);
            var fallbackPayload = JsonConvert.SerializeObject(BuildFallbackUrls(modelUrl, fallbackUrls));
            var args = includeExportArgument
                ? urlJs + "," + exportArgument.ToString().ToLowerInvariant() + "," + fallbackPayload
                : urlJs + "," + fallbackPayload;
            browser.ExecuteScriptAsync("load_model(" + args + ")");
        }

        /// <summary>
        /// Keeps the order of urls but drops empty entries, entries equal to primaryUrl and
        /// repeats, all compared ignoring case. For example, primary 'A' with
        /// ['a','B','b',null,'C'] gives ['B','C'].
        /// </summary>
        private static string[] BuildFallbackUrls(string primaryUrl, params string[] urls)
        {
            var result = new List<string>();
            if (urls == null) return result.ToArray();

            foreach (var url in urls)
            {
                if (string.IsNullOrEmpty(url)) continue;
                if (string.Equals(url, primaryUrl, StringComparison.OrdinalIgnoreCase)) continue;

                var exists = false;
                foreach (var existing in result)
                {
                    if (string.Equals(existing, url, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists) result.Add(url);
            }

            return result.ToArray();
        }

        private static bool TryGetLocalSchemeUrl(string localFile, out string modelUrl)
        {
            modelUrl = null;

            var appRoot = Path.GetFullPath(Environment.CurrentDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var rootWithSeparator = appRoot + Path.DirectorySeparatorChar;
            var fullFile = Path.GetFullPath(localFile);
            if (!fullFile.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var relative = fullFile.Substring(rootWithSeparator.Length)
                .Replace(Path.DirectorySeparatorChar, '/')
                .Replace(Path.AltDirectorySeparatorChar, '/');
            modelUrl = "local://app/" + relative;
            return true;
        }

        /// <summary>
        /// Reads the whole file into memory and encodes it as base64, so the data URL is about 4/3
        /// of the file size; files over MaxDataUriFallbackBytes are refused.
        /// </summary>
        private static bool TryGetLocalDataUrl(string localFile, out string dataUrl)
        {
            dataUrl = null;
            var fileInfo = new FileInfo(localFile);
            if (!fileInfo.Exists || fileInfo.Length > MaxDataUriFallbackBytes)
            {
                return false;
            }

            var data = File.ReadAllBytes(localFile);
            var base64 = Convert.ToBase64String(data);
            dataUrl = "data:application/octet-stream;base64," + base64;
            return true;
        }

        // 获取缓存的 OBJExporter.js
        public static string GetCachedOBJExporterJs()
        {
            // Returns an empty string rather than null when OBJExporter.js was not found.
            if (!_isLoaded) Initialize();
            return _cachedOBJExporter ?? string.Empty;
        }

        /// <summary>
        /// Returns page script whose exportObjBundle(baseName) reads a page global named model and
        /// returns a JSON string with obj, mtl and textures entries, or empty fields plus an error
        /// when model or THREE.OBJExporter is absent. It first gives every material that has no
        /// name, or a name already used, a fresh mat_N name so each newmtl entry can be matched. It
        /// then sets the model's scale, position and rotation to identity for the export and
        /// restores them in a finally block.
        /// </summary>
        public static string GetExportObjBundleJs()
        {
            // The OBJ text starts with mtllib baseName.mtl. Each distinct material is written once
            // with its Kd colour and fixed Ka, Ks, Ns, d and illum values. Diffuse and normal
            // images are redrawn on a canvas as PNG and shared by src or uuid, named
            // baseName_kind.png with a _1, _2 suffix when that name is already taken. Images with
            // zero width or height, or that fail to draw, are left out of the MTL.
            return @"
function _saveTextureAsPng(image, baseName, kind, seenTex, textures){
  if(!image) return null;
  var key = image.src || image.uuid || image;
  if(seenTex.has(key)) return seenTex.get(key);
  try {
    var w = image.width || image.naturalWidth || 0;
    var h = image.height || image.naturalHeight || 0;
    if(w === 0 || h === 0) return null;
    var canvas = document.createElement('canvas');
    canvas.width = w; canvas.height = h;
    canvas.getContext('2d').drawImage(image, 0, 0);
    var dataUrl = canvas.toDataURL('image/png');
    var b64 = dataUrl.split(',')[1];
    var name = baseName + '_' + kind + '.png';
    // 重名兜底（不同贴图但同 kind）
    var n = 0;
    while([].concat(textures).some(function(t){return t.name===name;})) {
      n++; name = baseName + '_' + kind + '_' + n + '.png';
    }
    textures.push({name: name, b64: b64});
    seenTex.set(key, name);
    return name;
  } catch(e) {
    console.warn('texture export failed', kind, e);
    return null;
  }
}

// Pre-pass：给所有材质（含无名）赋唯一稳定名字。这样 OBJExporter 写出的
// AI 生成的无名材质也能正确绑定（修 Codex bug 1）。
function _ensureMaterialNames(root){
  var counter = 0;
  var taken = new Set();
  root.traverse(function(o){
    if(!o.isMesh || !o.material) return;
    var mats = Array.isArray(o.material) ? o.material : [o.material];
    mats.forEach(function(m){
      if(!m) return;
      if(!m.name || m.name.length === 0 || taken.has(m.name)){
        var name;
        do { name = 'mat_' + (counter++); } while(taken.has(name));
        m.name = name;
      }
      taken.add(m.name);
    });
  });
}

function exportObjBundle(baseName){
  if(typeof model === 'undefined' || !model){
    return JSON.stringify({obj:'', mtl:'', textures:[], error:'no model loaded'});
  }
  if(typeof THREE === 'undefined' || typeof THREE.OBJExporter !== 'function'){
    return JSON.stringify({obj:'', mtl:'', textures:[], error:'OBJExporter not available'});
  }

  _ensureMaterialNames(model);

  // 导出前还原到 identity，导出后 restore，保证 .obj 是原 GLB 几何尺寸。
  var savedScale = model.scale.clone();
  var savedPos = model.position.clone();
  var savedQuat = model.quaternion.clone();
  model.scale.set(1, 1, 1);
  model.position.set(0, 0, 0);
  model.quaternion.identity();
  model.updateMatrixWorld(true);

  var objText, mtlLines, textures, seenTex, seenMatNames;
  try {
    // 1) 几何 → OBJ 文本（带 mtllib 头）
    var objExp = new THREE.OBJExporter();
    objText = 'mtllib ' + baseName + '.mtl\n' + objExp.parse(model);

    // 2) 材质 → MTL 文本 + 贴图集合
    mtlLines = ['# Generated by designtoolbox'];
    textures = [];
    seenTex = new Map();
    seenMatNames = new Set();

    model.traverse(function(o){
      if(!o.isMesh || !o.material) return;
      var mats = Array.isArray(o.material) ? o.material : [o.material];
      mats.forEach(function(m){
        if(!m) return;
        var matName = m.name;  // _ensureMaterialNames 已保证非空且唯一
        if(seenMatNames.has(matName)) return;  // 同名材质只导一次
        seenMatNames.add(matName);

        mtlLines.push('');
        mtlLines.push('newmtl ' + matName);
        var c = m.color || {r:1,g:1,b:1};
        mtlLines.push('Kd ' + c.r.toFixed(4) + ' ' + c.g.toFixed(4) + ' ' + c.b.toFixed(4));
        mtlLines.push('Ka 0 0 0');
        mtlLines.push('Ks 0 0 0');
        mtlLines.push('Ns 10');
        mtlLines.push('d 1');
        mtlLines.push('illum 2');

        if(m.map && m.map.image){
          var tn = _saveTextureAsPng(m.map.image, baseName, 'diffuse', seenTex, textures);
          if(tn) mtlLines.push('map_Kd ' + tn);
        }
        if(m.normalMap && m.normalMap.image){
          var tn2 = _saveTextureAsPng(m.normalMap.image, baseName, 'normal', seenTex, textures);
          if(tn2) mtlLines.push('map_Bump ' + tn2);
        }
      });
    });
  } finally {
    model.scale.copy(savedScale);
    model.position.copy(savedPos);
    model.quaternion.copy(savedQuat);
    model.updateMatrixWorld(true);
  }

  return JSON.stringify({
    obj: objText,
    mtl: mtlLines.join('\n'),
    textures: textures
  });
}
";
        }
    }
}
