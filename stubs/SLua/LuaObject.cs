// Stand-in for SLua's binding of C# to Lua (no registry serves SLua), over KeraLua's Lua 5.4:
// GameClient.<Class> tables, C# objects as userdata reached by reflection, and the C API calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KeraLua;

namespace SLua
{
    public delegate int LuaCSFunction(IntPtr l);

    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class DoNotToLuaAttribute : Attribute
    {
    }

    /// <summary>
    /// Only four of Lua's lua_gc options are named here; each value matches the Lua C API constant
    /// of the same name.
    /// </summary>
    public enum LuaGCOptions
    {
        LUA_GCSTOP = 0,
        LUA_GCCOLLECT = 2,
        LUA_GCCOUNT = 3,
        LUA_GCSTEP = 5,
    }

    public static class LuaDLL
    {
        public static void lua_newtable(IntPtr l) { Lua.FromIntPtr(l).NewTable(); }
        public static void lua_pushinteger(IntPtr l, long n) { Lua.FromIntPtr(l).PushInteger(n); }
        public static void lua_pushstring(IntPtr l, string s) { Lua.FromIntPtr(l).PushString(s); }
        public static void lua_settable(IntPtr l, int index) { Lua.FromIntPtr(l).SetTable(index); }
        public static void lua_getglobal(IntPtr l, string name) { Lua.FromIntPtr(l).GetGlobal(name); }
        public static bool lua_isfunction(IntPtr l, int index) { return Lua.FromIntPtr(l).IsFunction(index); }
        public static void lua_call(IntPtr l, int argCount, int resultCount) { Lua.FromIntPtr(l).Call(argCount, resultCount); }
        public static void lua_pop(IntPtr l, int n) { Lua.FromIntPtr(l).Pop(n); }
        public static void lua_getfield(IntPtr l, int index, string key) { Lua.FromIntPtr(l).GetField(index, key); }
        public static void lua_remove(IntPtr l, int index) { Lua.FromIntPtr(l).Remove(index); }
        public static string lua_tostring(IntPtr l, int index) { return Lua.FromIntPtr(l).ToString(index, false); }
        public static int lua_gc(IntPtr l, LuaGCOptions what, int data) { return Lua.FromIntPtr(l).GarbageCollector((LuaGC)what, data); }
    }

    public class LuaObject
    {
        // A C# function called from Lua answers true and its results, or false and a message; check
        // drops the flag, or raises the message as an error from Lua code.
        private const string BindCode = @"
local index, invoke, loader, object = ...
local function check(ok, ...)
    if not ok then error(..., 2) end
    return ...
end
local function indexer(class)
    return function(t, k)
        local kind, v = check(index(class or t, k))
        if kind == 1 then return v end
        if kind == 3 then return function(...) return check(v(...)) end end
        if kind == 2 and class then return function(...) return check(invoke(class, k, ...)) end end
        if kind == 2 then return function(self, ...) return check(invoke(self, k, ...)) end end
    end
end
debug.setmetatable(object, { __index = indexer() })
GameClient = setmetatable({}, { __index = function(t, name)
    local class = setmetatable({}, { __index = indexer(name) })
    rawset(t, name, class)
    return class
end })
table.insert(package.searchers, 2, function(name)
    local code = check(loader(name))
    if not code then return ""\n\tno script '"" .. name .. ""' from the loader"" end
    return assert(load(code, '@' .. name))
end)
return function(msg) return debug.traceback(tostring(msg), 2) end";

        private static readonly List<object> _objects = new List<object>();
        private static readonly Dictionary<object, int> _objectIds = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<MethodInfo, KeraLua.LuaFunction> _rawFunctions = new Dictionary<MethodInfo, KeraLua.LuaFunction>();
        private static readonly KeraLua.LuaFunction _index = l => Guard(l, Index);
        private static readonly KeraLua.LuaFunction _invoke = l => Guard(l, Invoke);
        private static readonly KeraLua.LuaFunction _loader = l => Guard(l, Loader);

        public static int ErrorHandler { get; private set; }

        internal static void Bind(Lua lua)
        {
            lua.LoadString(BindCode, "SLua");
            lua.PushCFunction(_index);
            lua.PushCFunction(_invoke);
            lua.PushCFunction(_loader);
            lua.PushLightUserData(IntPtr.Zero);
            lua.Call(4, 1);
            ErrorHandler = lua.Ref(LuaRegistry.Index);
        }

        /// <summary>
        /// Returns whatever index 1 holds, with no check; SLua's checkSelf raises an error when
        /// there is no object there.
        /// </summary>
        public static object checkSelf(IntPtr l)
        {
            return ToObject(Lua.FromIntPtr(l), 1, typeof(object));
        }

        public static void pushValue(IntPtr l, object o)
        {
            Push(Lua.FromIntPtr(l), o);
        }

        internal static void Push(Lua lua, object o)
        {
            switch (o)
            {
                case null:
                    lua.PushNil();
                    break;
                case bool b:
                    lua.PushBoolean(b);
                    break;
                case string s:
                    lua.PushString(s);
                    break;
                case LuaVar v:
                    v.push();
                    break;
                case float or double:
                    lua.PushNumber(Convert.ToDouble(o));
                    break;
                case int or uint or long or ulong or short or ushort or byte or sbyte:
                    lua.PushInteger(Convert.ToInt64(o));
                    break;
                default:
                    // C# objects go to Lua as light userdata holding their index in _objects,
                    // where SLua pushes full userdata with a per-class metatable. The same object
                    // always gets the same index, and Bind's debug.setmetatable call gives all
                    // light userdata the member lookup.
                    if (!_objectIds.TryGetValue(o, out int id))
                    {
                        id = _objects.Count;
                        _objects.Add(o);
                        _objectIds.Add(o, id);
                    }
                    lua.PushLightUserData((IntPtr)id);
                    break;
            }
        }

        internal static object ToObject(Lua lua, int index, Type type)
        {
            switch (lua.Type(index))
            {
                case LuaType.Boolean:
                    return lua.ToBoolean(index);
                case LuaType.Number:
                    object number = lua.IsInteger(index) ? (object)lua.ToInteger(index) : lua.ToNumber(index);
                    return type == typeof(object) ? number : Convert.ChangeType(number, type);
                case LuaType.String:
                    return lua.ToString(index, false);
                case LuaType.Table:
                    return new LuaTable(LuaState.main, index);
                case LuaType.Function:
                    LuaFunction function = new LuaFunction(LuaState.main, index);
                    return type.IsSubclassOf(typeof(Delegate)) ? function.ToDelegate(type) : function;
                case LuaType.LightUserData:
                    return _objects[(int)lua.ToUserData(index)];
                default:
                    return null;
            }
        }

        private static int Guard(IntPtr l, Func<Lua, int> body)
        {
            Lua lua = Lua.FromIntPtr(l);

            try
            {
                return body(lua);
            }
            catch (Exception e)
            {
                lua.SetTop(0);
                lua.PushBoolean(false);
                lua.PushString((e.InnerException ?? e).Message);
                return 2;
            }
        }

        /// <summary>
        /// The target at index 1: a class name for the class's static members, else an object.
        /// </summary>
        private static Type Target(Lua lua, out object self, out BindingFlags flags)
        {
            object target = ToObject(lua, 1, typeof(object));
            bool isClass = target is string;
            self = isClass ? null : target;
            flags = BindingFlags.Public | BindingFlags.Static | (isClass ? 0 : BindingFlags.Instance);
            return isClass ? typeof(LuaObject).Assembly.GetType("GameClient." + target, true) : target.GetType();
        }

        // (true, 1, value) for a field or property, (true, 2) for a method, (true, 3, function) for a
        // raw Lua function, (true) for no member.
        private static int Index(Lua lua)
        {
            Type type = Target(lua, out object self, out BindingFlags flags);
            lua.PushBoolean(true);

            foreach (MemberInfo member in type.GetMember(lua.ToString(2, false), flags))
            {
                if (member.IsDefined(typeof(DoNotToLuaAttribute)))
                {
                    continue;
                }

                if (member is MethodInfo method)
                {
                    if (!method.IsDefined(typeof(MonoPInvokeCallbackAttribute)))
                    {
                        lua.PushInteger(2);
                        return 2;
                    }

                    lua.PushInteger(3);
                    lua.PushCFunction(RawFunction(method));
                }
                else
                {
                    lua.PushInteger(1);
                    Push(lua, member is PropertyInfo property ? property.GetValue(self) : ((FieldInfo)member).GetValue(self));
                }

                return 3;
            }

            return 1;
        }

        private static KeraLua.LuaFunction RawFunction(MethodInfo method)
        {
            if (!_rawFunctions.TryGetValue(method, out KeraLua.LuaFunction function))
            {
                LuaCSFunction raw = method.CreateDelegate<LuaCSFunction>();
                function = l => Guard(l, lua => raw(l));
                _rawFunctions.Add(method, function);
            }

            return function;
        }

        // Picks the method by argument count, out parameters aside; answers true, the result and the
        // out values.
        private static int Invoke(Lua lua)
        {
            Type type = Target(lua, out object self, out BindingFlags flags);
            string name = lua.ToString(2, false);
            int argCount = lua.GetTop() - 2;

            foreach (MethodInfo method in type.GetMethods(flags))
            {
                ParameterInfo[] parameters = method.GetParameters();
                // Overloads are told apart only by the count of non-out arguments, and the first
                // match found is called whatever the argument types; SLua's generated wrappers
                // also match the types.
                if (method.Name != name || method.IsDefined(typeof(DoNotToLuaAttribute)) || parameters.Count(p => !p.IsOut) != argCount)
                {
                    continue;
                }

                object[] args = new object[parameters.Length];
                for (int i = 0, arg = 3; i < parameters.Length; i++)
                {
                    if (!parameters[i].IsOut)
                    {
                        args[i] = ToObject(lua, arg++, parameters[i].ParameterType);
                    }
                }

                object result = method.Invoke(self, args);
                lua.PushBoolean(true);
                int count = 1;

                if (method.ReturnType != typeof(void))
                {
                    Push(lua, result);
                    count++;
                }

                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].IsOut)
                    {
                        Push(lua, args[i]);
                        count++;
                    }
                }

                return count;
            }

            throw new MissingMethodException(type.Name, name);
        }

        private static int Loader(Lua lua)
        {
            byte[] code = LuaState.loaderDelegate?.Invoke(lua.ToString(1, false));
            lua.PushBoolean(true);

            if (code == null)
            {
                lua.PushNil();
            }
            else
            {
                lua.PushBuffer(code);
            }

            return 2;
        }
    }
}
