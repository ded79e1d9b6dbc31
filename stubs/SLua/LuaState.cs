// Stand-in for SLua's Lua state and values (no registry serves SLua), over KeraLua's Lua 5.4.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using KeraLua;

namespace SLua
{
    public class LuaSvr
    {
        public LuaState luaState { get; private set; }

        /// <summary>
        /// tick is never called and complete runs before init returns; SLua's LuaSvr reports
        /// binding progress through tick first.
        /// </summary>
        public void init(Action<int> tick, Action complete)
        {
            luaState = new LuaState();
            complete();
        }
    }

    public class LuaState
    {
        public delegate void ErrorDelegate(string err);
        public delegate byte[] LoaderDelegate(string name);

        public static ErrorDelegate errorDelegate;
        public static LoaderDelegate loaderDelegate;

        internal static LuaState main;
        internal readonly Lua _lua = new Lua(true);

        public LuaState()
        {
            main = this;
            LuaObject.Bind(_lua);
        }

        public IntPtr L { get { return _lua.Handle; } }

        public object doString(string code)
        {
            if (_lua.LoadString(code) != LuaStatus.OK)
            {
                return Fail(_lua.GetTop() - 1);
            }

            return Call(0);
        }

        /// <summary>
        /// Calls the function under its arguments through the message handler; the first result, or
        /// null after handing the error to errorDelegate.
        /// </summary>
        internal object Call(int argCount)
        {
            int top = _lua.GetTop() - argCount - 1;
            _lua.RawGetInteger(LuaRegistry.Index, LuaObject.ErrorHandler);
            _lua.Insert(top + 1);

            if (_lua.PCall(argCount, 1, top + 1) != LuaStatus.OK)
            {
                return Fail(top);
            }

            object result = LuaObject.ToObject(_lua, -1, typeof(object));
            _lua.SetTop(top);
            return result;
        }

        private object Fail(int top)
        {
            string err = _lua.ToString(-1, false);
            _lua.SetTop(top);
            errorDelegate?.Invoke(err);
            return null;
        }
    }

    /// <summary>
    /// A Lua value held by a registry reference.
    /// </summary>
    public class LuaVar
    {
        internal readonly LuaState _state;
        internal readonly int _ref;

        // Index 0 makes a new table.
        internal LuaVar(LuaState state, int index)
        {
            _state = state;

            if (index == 0)
            {
                state._lua.NewTable();
            }
            else
            {
                state._lua.PushCopy(index);
            }

            _ref = state._lua.Ref(LuaRegistry.Index);
        }

        internal void push()
        {
            _state._lua.RawGetInteger(LuaRegistry.Index, _ref);
        }
    }

    public class LuaTable : LuaVar, IEnumerable<LuaTable.TablePair>
    {
        public struct TablePair
        {
            public object key;
            public object value;
        }

        public LuaTable(LuaState state) : base(state, 0)
        {
        }

        internal LuaTable(LuaState state, int index) : base(state, index)
        {
        }

        /// <summary>
        /// Only string keys work here; SLua's LuaTable also has an indexer by integer.
        /// </summary>
        public object this[string key]
        {
            get
            {
                push();
                _state._lua.GetField(-1, key);
                object value = LuaObject.ToObject(_state._lua, -1, typeof(object));
                _state._lua.Pop(2);
                return value;
            }
            set
            {
                push();
                LuaObject.Push(_state._lua, value);
                _state._lua.SetField(-2, key);
                _state._lua.Pop(1);
            }
        }

        public IEnumerator<TablePair> GetEnumerator()
        {
            Lua lua = _state._lua;
            List<TablePair> pairs = new List<TablePair>();
            push();
            lua.PushNil();

            while (lua.Next(-2))
            {
                pairs.Add(new TablePair { key = LuaObject.ToObject(lua, -2, typeof(object)), value = LuaObject.ToObject(lua, -1, typeof(object)) });
                lua.Pop(1);
            }

            lua.Pop(1);
            return pairs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class LuaFunction : LuaVar
    {
        internal LuaFunction(LuaState state, int index) : base(state, index)
        {
        }

        public object call(params object[] args)
        {
            push();

            foreach (object arg in args)
            {
                LuaObject.Push(_state._lua, arg);
            }

            return _state.Call(args.Length);
        }

        /// <summary>
        /// A delegate of the given type that calls this function with its arguments.
        /// </summary>
        internal Delegate ToDelegate(Type type)
        {
            ParameterExpression[] parameters = type.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression args = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            return Expression.Lambda(type, Expression.Call(Expression.Constant(this), typeof(LuaFunction).GetMethod("call"), args), parameters).Compile();
        }
    }
}
