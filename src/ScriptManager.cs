/*
 * Loads the game's Lua scripts and hosts the Lua VM that runs them. Init picks the script source:
 * in raw mode, loose .lua files under a path from client config; otherwise, an encrypted zip
 * stored as a text asset in the "data.ab" bundle. Init must run before StartLoadScript because it
 * creates _luaServer and installs the module loader. StartLoadScript then loads, decrypts and
 * opens the scripts, starts the Lua server, and OnLoadComplete runs require("main"), keeping the
 * returned table. Once _loadFinish is set, OnUpdate, the CallFunction overloads and error
 * forwarding all work through that table.
 */
using UnityEngine;
using System.Collections;
using SLua;
using System.Collections.Generic;
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace GameClient
{
    public class ScriptManager : Singleton<ScriptManager>
    {
        private string _scriptPath = string.Empty;
        private string _scriptConfigPath = string.Empty;
        private LuaSvr _luaServer = null;
        private LuaTable _luaGameObject = null;
        private LuaFunction _luaUpdateFunc = null;
        private bool _loadFinish = false;
        private bool _isRawMode = false;

        private readonly string _scriptBundleName = "data.ab";
        private readonly string _scriptAssetName = "data";
        private readonly uint _scriptDecryptSeed = 997;

        /// <summary>
        /// Request id of the background load started by PreloadScriptAsset, or -1 when there is
        /// none. _LoadScriptFromBundle either adopts this id or releases it.
        /// </summary>
        private int _preloadReqId = -1;

        /// <summary>
        /// Zip opened from the decrypted script asset. ResFileLoader reads every module from it, so
        /// it has to exist before _luaServer.init starts requiring scripts.
        /// </summary>
        private ZipFile _zipFile = null;

        public ScriptManager()
        {

        }

        public static ScriptManager GetInstance()
        {
            return Singleton<ScriptManager>.Instance;
        }

        /// <summary>
        /// Sets LuaState.loaderDelegate, which the Lua state calls to fetch a module's bytes by
        /// name. It also creates the LuaSvr that StartLoadScript initialises later.
        /// </summary>
        public void Init()
        {
            _isRawMode = GameConfig.GetClientConfigBool("ScriptRawMode", false);

            LuaState.errorDelegate = OnError;

            if (_isRawMode)
            {
                _scriptPath = FileUtils.CombinePath(Application.dataPath, GameConfig.GetClientConfig("ScriptRawPath", string.Empty));
                LuaState.loaderDelegate = RawFileLoader;
            }
            else
            {
                LuaState.loaderDelegate = ResFileLoader;
            }

            _luaServer = new LuaSvr();
        }

        public string ScriptBundleName { get { return _scriptBundleName; } }
        public string ScriptAsssetName { get { return _scriptAssetName; } }

        public void StartLoadScript()
        {
            // Once main.lua has loaded, later calls do nothing. A failed load leaves _loadFinish
            // false, so calling again retries.
            if (_loadFinish)
            {
                return;
            }

            if (_isRawMode)
            {
                LoadScriptRawMode();
            }
            else
            {
                LoadScriptResMode();
            }
        }

        private void LoadScriptRawMode()
        {
            _luaServer.init(null, delegate ()
            {
                OnLoadComplete();
            });
        }

        private void LoadScriptResMode()
        {
            AppInterface.StartCoroutine(_LoadScriptFromBundle());
        }

        /// <summary>
        /// Three cases for an existing preload. If it has already succeeded, the asset is read
        /// straight away without waiting. If it is still running, its id is adopted and awaited.
        /// Otherwise, it is released and a new async load is started.
        /// </summary>
        private IEnumerator _LoadScriptFromBundle()
        {
            int reqId = -1;
            if (_preloadReqId != -1)
            {
                AssetLoadRequest preloadReq = Singleton<AssetManager>.Instance.GetAssetLoadRequest(_preloadReqId);
                if (preloadReq.IsSuccess)
                {
                    bool success;
                    // Only a failure reported for this same preload id aborts here. In any other
                    // case reqId stays -1 and the code goes straight to reading the loaded asset.
                    int finishReqID = Singleton<AssetManager>.Instance.GetFinishRequest(out success);
                    if (_preloadReqId == finishReqID && !success)
                    {
                        Debug.LogError("ScriptManager: Load Script From Bundle Error!");
                        yield break;
                    }
                }
                else if (preloadReq.IsRunning)
                {
                    reqId = _preloadReqId;
                    _preloadReqId = -1;
                }
                else
                {
                    // A cancelled or failed preload cannot be reused, so it is released and the
                    // asset is requested again.
                    Singleton<AssetManager>.Instance.Unload(_preloadReqId);
                    _preloadReqId = -1;
                    reqId = Singleton<AssetManager>.Instance.LoadAssetAsync(_scriptBundleName, _scriptAssetName);
                }
            }
            else
            {
                reqId = Singleton<AssetManager>.Instance.LoadAssetAsync(_scriptBundleName, _scriptAssetName);
            }

            if (reqId != -1)
            {
                bool success = false;

                // Polls once per frame until AssetManager reports this exact request as finished.
                // If a different request finishes first, the loop just waits another frame.
                while (true)
                {
                    int finishReqId = Singleton<AssetManager>.Instance.GetFinishRequest(out success);
                    
                    if (reqId == finishReqId)
                    {
                        break;
                    }

                    yield return null;
                }
      
                if (!success)
                {
                    Debug.LogError("ScriptManager: Load Script From Bundle Error!");
                    yield break;
                }                
            }

            var scriptAsset = Singleton<AssetManager>.Instance.GetTextAsset(_scriptBundleName, _scriptAssetName);

            byte[] scriptBuffer = scriptAsset.bytes;
            // The asset bytes are decrypted in place with the fixed seed. This must happen before
            // the zip is opened, because the zip reader needs the decrypted data.
            GameTool.DecryptData(scriptBuffer, (uint)scriptBuffer.Length, _scriptDecryptSeed);

            _zipFile = ZipUtility.CreateZipFile(scriptBuffer, null);

            _luaServer.init(null, delegate ()
            {
                OnLoadComplete();
            });
        }

        private void OnLoadComplete()
        {
            // main.lua must return a table. Its "Update" field becomes the per-frame function, and
            // CallFunction looks up every other entry point on the same table.
            _luaGameObject = _luaServer.luaState.doString("return require(\"main\")") as LuaTable;

            if (_luaGameObject != null)
            {
                _luaUpdateFunc = (_luaGameObject["Update"] as LuaFunction);

                // Set only when main returned a table. It gates OnUpdate, the traceback forwarding
                // in OnError, and the repeat-call check in StartLoadScript.
                _loadFinish = true;
            }
            else
            {
                Debug.LogError("ScriptManager: Load main.lua Error!");
            }
        }

        public bool IsLoadFinish()
        {
            return _loadFinish;
        }

        public void OnUpdate()
        {
            if (_loadFinish)
            {
                _luaUpdateFunc.call();
            }
        }

        /// <summary>
        /// While scripts are still loading, errors are only logged. After that, the error text is
        /// passed to the Lua global __G__TRACEBACK__ when it is a function. Otherwise the value
        /// pushed by lua_getglobal is popped so the stack stays balanced.
        /// </summary>
        private void OnError(string err)
        {
            Debug.LogWarning(err);

            if (_loadFinish)
            {
                LuaDLL.lua_getglobal(_luaServer.luaState.L, "__G__TRACEBACK__");
                if (LuaDLL.lua_isfunction(_luaServer.luaState.L, -1))
                {
                    LuaDLL.lua_pushstring(_luaServer.luaState.L, err);
                    LuaDLL.lua_call(_luaServer.luaState.L, 1, 0);
                }
                else
                {
                    LuaDLL.lua_pop(_luaServer.luaState.L, 1);
                }
            }
        }

        public LuaState GetLuaState()
        {
            return _luaServer.luaState;
        }

        public int GetLuaErrorHandler()
        {
            return LuaObject.ErrorHandler;
        }

        /// <summary>
        /// Pushes the debug table, fetches debug.traceback and calls it with no arguments to get
        /// one string. It then removes the debug table below that string, reads the string and pops
        /// it, so the stack ends at its starting height. Returns null when no Lua state exists.
        /// </summary>
        public string GetLuaTraceback()
        {
            if (_luaServer != null && _luaServer.luaState != null)
            { 
                LuaDLL.lua_getglobal(_luaServer.luaState.L, "debug");
                LuaDLL.lua_getfield(_luaServer.luaState.L, -1, "traceback");
                LuaDLL.lua_call(_luaServer.luaState.L, 0, 1);
                LuaDLL.lua_remove(_luaServer.luaState.L, -2);
                var err = LuaDLL.lua_tostring(_luaServer.luaState.L, -1);
                LuaDLL.lua_pop(_luaServer.luaState.L, 1);
                return err;
            }

            return null;
        }

        private byte[] RawFileLoader(string name)
        {
            // Module names use dots as path separators: "ui.login" becomes
            // "<_scriptPath>/ui/login.lua". A missing file returns null.
            string fileName = FileUtils.CombinePath(_scriptPath, name.Replace('.', '/') + ".lua");
            
            if (!File.Exists(fileName))
            {
                return null;
            }

            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }

        private byte[] ResFileLoader(string name)
        {
            // Same name mapping as the raw loader, but the path is an entry inside _zipFile, for
            // example "ui.login" becomes "ui/login.lua". A missing entry is logged and null is
            // returned.
            string fileName = name.Replace('.', '/') + ".lua";
            
            byte[] buffer = ZipUtility.GetUnzipData(_zipFile, fileName, null);

            if (buffer == null)
            {
                Debug.LogErrorFormat("ScriptManager: Can't Find File {0}!", name);
                return null;
            }

            return buffer;
        }

        /// <summary>
        /// When _scriptConfigPath is set, names beginning with "config/" are read from that folder
        /// on disk. If such a file does not exist, null is returned with no fallback to the zip.
        /// All other names go through ResFileLoader.
        /// </summary>
        private byte[] ResFileLoaderExtra(string name)
        {
            if (_scriptConfigPath != string.Empty && name.StartsWith("config/"))
            {
                string fileName = FileUtils.CombinePath(_scriptConfigPath, name.Replace('.', '/') + ".lua");
                
                if (File.Exists(fileName))
                {
                    using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        byte[] buffer = new byte[stream.Length];
                        stream.Read(buffer, 0, buffer.Length);
                        return buffer;
                    }
                }
                else
                {
                    return null;
                }
            }
            
            return ResFileLoader(name);
        }

        /// <summary>
        /// All CallFunction overloads behave the same way. They return false without logging when
        /// main's table is not loaded yet. They log and return false when the named entry is
        /// missing or not a function. They return true after the call completes.
        /// </summary>
        public bool CallFunction(string name)
        {
            if (_luaGameObject == null)
            {
                return false;
            }

            LuaFunction func = (_luaGameObject[name] as LuaFunction);
            if (func != null)
            {
                func.call();
                return true;
            }

            Debug.LogErrorFormat("ScriptManager : Function {0} Not Found!", name);
            return false;
        }

        /// <summary>
        /// ret receives whatever func.call returns, and is null on either failure path.
        /// </summary>
        public bool CallFunction(string name, out object ret)
        {
            if (_luaGameObject == null)
            {
                ret = null;
                return false;
            }

            LuaFunction func = (_luaGameObject[name] as LuaFunction);
            if (func != null)
            {
                ret = func.call();
                return true;
            }

            Debug.LogErrorFormat("ScriptManager : Function {0} Not Found!", name);

            ret = null;
            return false;
        }

        public bool CallFunction(string name, object param)
        {
            if (_luaGameObject == null)
            {
                return false;
            }

            LuaFunction func = (_luaGameObject[name] as LuaFunction);
            if (func != null)
            {
                func.call(param);
                return true;
            }

            Debug.LogErrorFormat("ScriptManager : Function {0} Not Found!", name);
            return false;
        }

        public bool CallFunction(string name, object param1, object param2)
        {
            if (_luaGameObject == null)
            {
                return false;
            }

            LuaFunction func = (_luaGameObject[name] as LuaFunction);
            if (func != null)
            {
                func.call(param1, param2);
                return true;
            }

            Debug.LogErrorFormat("ScriptManager : Function {0} Not Found!", name);
            return false;
        }

        /// <summary>
        /// Returns the result of Lua's LUA_GCCOUNT query, the memory in use measured in kilobytes.
        /// </summary>
        public int GetMemory()
        {
            return LuaDLL.lua_gc(_luaServer.luaState.L, LuaGCOptions.LUA_GCCOUNT, 0);
        }

        /// <summary>
        /// A step of 0 runs a full collection. Any other value runs one incremental collection step
        /// with that step size.
        /// </summary>
        public int RunGC(int step = 0)
        {
            if (step == 0)
            {
                return LuaDLL.lua_gc(_luaServer.luaState.L, LuaGCOptions.LUA_GCCOLLECT, step);
            }

            return LuaDLL.lua_gc(_luaServer.luaState.L, LuaGCOptions.LUA_GCSTEP, step);
        }

        public void StopGC()
        {
            LuaDLL.lua_gc(_luaServer.luaState.L, LuaGCOptions.LUA_GCSTOP, 0);
        }

        /// <summary>
        /// ResDownloadMgr calls this when the script bundle finishes downloading, and it does
        /// nothing in raw mode. An earlier preload is released and the bundle's cached info is
        /// removed, so the newly downloaded file is loaded afresh. The new request id is then left
        /// for _LoadScriptFromBundle to pick up.
        /// </summary>
        public void PreloadScriptAsset()
        {
            if (!_isRawMode)
            {
                if (_preloadReqId != -1)
                {
                    Singleton<AssetManager>.Instance.Unload(_preloadReqId);
                    _preloadReqId = -1;
                    Singleton<AssetManager>.Instance.RemoveBundleInfo(_scriptBundleName);
                }

                _preloadReqId = Singleton<AssetManager>.Instance.LoadAssetAsync(_scriptBundleName, _scriptAssetName);
            }
        }
    }
}
