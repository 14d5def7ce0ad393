/*
 * Builds IParamCommand objects that pair an action with a scope value passed back on every
 * Execute, so a callback carries its context alongside the parameter. Recycle clears both, and
 * Execute then silently does nothing. Obtain allocates a new command on each call and never reuses
 * a recycled one.
 */
using System;

namespace LANNOLIX.Commands
{
    public interface IParamCommand<T>
    {
        void Execute(T param);
        void Recycle();
    }

    public static class ParamCommand
    {
        /// <summary>
        /// Execute calls action with scope and the value until Recycle drops both.
        /// </summary>
        public static IParamCommand<TParam> Obtain<TScope, TParam>(TScope scope, Action<TScope, TParam> action)
        {
            return new ScopedCommand<TScope, TParam>() { scope = scope, action = action };
        }

        class ScopedCommand<TScope, TParam> : IParamCommand<TParam>
        {
            public TScope scope;
            public Action<TScope, TParam> action;

            public void Execute(TParam param)
            {
                if (action != null)
                {
                    action(scope, param);
                }
            }

            public void Recycle()
            {
                scope = default(TScope);
                action = null;
            }
        }
    }
}
