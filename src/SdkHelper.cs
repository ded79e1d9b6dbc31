/*
 * Passes SDK events to the Lua scripts through a queue. Events enter either from C# through
 * OnSdkEvent or from Lua through DoSdkEvent, whose table is copied into a string dictionary.
 * Update removes one event per call, turns its parameters into a Lua table, and calls main's
 * OnSdkEvent through ScriptManager, so scripts must be loaded first. Start reads the SDK tag from
 * Android and, depending on it, the ditch id from client config.
 */
using UnityEngine;
using System.Collections;
using SLua;
using System.Collections.Generic;

namespace GameClient
{
    public class SdkHelper : Singleton<SdkHelper>
    {
        /// <summary>
        /// One queued event: its name plus string parameters, where the parameters may be null.
        /// </summary>
        public struct SdkEvent
        {
            public string _event;
            public Dictionary<string, string> _params;
        }
        private string _ditchID = null;
        private string _sdkTag = string.Empty;
        private Queue<SdkEvent> _sdkEventList = new Queue<SdkEvent>();

        public SdkHelper()
        {

        }

        public static SdkHelper GetInstance()
        {
            return Singleton<SdkHelper>.Instance;
        }

        public string GetSdkTag()
        {
            return _sdkTag;
        }

        public string GetDitchID()
        {
            return _ditchID;
        }

        [DoNotToLua()]
        public void SetDitchID(string value)
        {
            _ditchID = value;
        }

        [DoNotToLua()]
        public void Start()
        {
            // For the tag "ixrolor" the ditch id is not read from client config, so it stays null
            // unless SetDitchID sets it.
            _sdkTag = GameTool.CallAndroidFunc<string>("GetSdkTag");
            if (_sdkTag != "ixrolor")
            {
                _ditchID = GameConfig.GetClientConfig("DitchID", string.Empty);
            }
        }

        /// <summary>
        /// Delivers at most one event per call, so a burst of events spreads across several frames.
        /// Null parameters arrive as an empty table. If main is not loaded, CallFunction returns
        /// false, and the event has already left the queue.
        /// </summary>
        [DoNotToLua()]
        public void Update()
        {
            if (_sdkEventList.Count > 0)
            { 
                var evObj = _sdkEventList.Dequeue();

                var state = ScriptManager.GetInstance().GetLuaState();
                LuaTable luaTable = new LuaTable(state);
                
                if (evObj._params != null)
                {
                    foreach (var kv in evObj._params)
                    {
                        luaTable[kv.Key] = kv.Value;
                    }
                }

                ScriptManager.GetInstance().CallFunction("OnSdkEvent", evObj._event, luaTable);
            }
        }

        /// <summary>
        /// Keys and values are converted with ToString. Dictionary.Add throws if two keys give the
        /// same text, for example 1 and "1".
        /// </summary>
        public void DoSdkEvent(string ev, LuaTable paramTable)
        {
            Dictionary<string, string> paramDict = new Dictionary<string, string>();
            foreach (var pr in paramTable)
            {
                paramDict.Add(pr.key.ToString(), pr.value.ToString());
            }

            SdkEvent evObj = new SdkEvent();
            evObj._event = ev;
            evObj._params = paramDict;
            _sdkEventList.Enqueue(evObj);
        }

        /// <summary>
        /// C# entry point for native callbacks. Unlike DoSdkEvent, the dictionary is queued as
        /// given, and null is allowed.
        /// </summary>
        [DoNotToLua()]
        public void OnSdkEvent(string ev, Dictionary<string, string> param = null)
        {
            SdkEvent e = new SdkEvent();
            e._event = ev;
            e._params = param;
            _sdkEventList.Enqueue(e);
        }

        public void CallIOSSdkFunc(string func)
        {

        }

        public void CallSdkShowMenu(string uid, string token)
        {

        }

        public void CallSetUID(string uid)
        {

        }

        public void CallSetRoleInfo(int serverID, string serverName, string roleID, string roleName, string roleLevel)
        {

        }

        public void CallSdkSendData(int t, int serverID, string serverName, string roleID, string roleName, string roleLevel, int moneyNum, int roleCreateTime, int roleLevelUpTime, string vip, string uid)
        {

        }

        public void CallSdkPay(string rechargeID, string productID, string productName, string productDesc, int price, int ratio, int buyNum, int coinNum, string serverID, string serverName, string roleID, string roleName, int roleLevel, string vip, string cpOrderNum, string extension, string uid)
        {

        }

        public void CallSdkCustomService(int action, string userName, string userLevel, string charge, string vipLevel, string viewFlag)
        { 
            
        }
    }
}
