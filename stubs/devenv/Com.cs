using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Devenv
{
    /// <summary>Names the EnvDTE interface a plain class stands for.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    sealed class ComAttribute : Attribute
    {
        public ComAttribute(Type face) { Interface = face; }
        public Type Interface { get; }
    }

    /// <summary>A collection's items, counted and enumerated as the EnvDTE collections are.</summary>
    class VsCollection<T> : IEnumerable
    {
        internal readonly List<T> Items;
        public VsCollection(List<T> items = null) { Items = items ?? new List<T>(); }
        public int Count => Items.Count;
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    /// <summary>
    /// Presents a plain class as the EnvDTE interface it stands for: each interface member goes to
    /// the plain class's member of the same name, and what comes back is presented the same way, so
    /// the plain classes hold only what the extension calls. Members they lack throw.
    /// </summary>
    public class Com : DispatchProxy
    {
        static readonly ConditionalWeakTable<object, object> Proxies = new ConditionalWeakTable<object, object>();
        object _target;
        Type _interface;

        public static T As<T>(object target) => (T)Wrap(target, typeof(T));

        internal static object Wrap(object value, Type wanted)
        {
            if (value == null || value is Com || !wanted.IsInterface || wanted.IsInstanceOfType(value)) return value;
            var face = value.GetType().GetCustomAttribute<ComAttribute>()?.Interface;
            if (face == null) return value;
            return Proxies.GetValue(value, v =>
            {
                var proxy = (Com)Create(face, typeof(Com));
                proxy._target = v;
                proxy._interface = face;
                return proxy;
            });
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            object[] plain = args.Select(a => a is Com c ? c._target : a).ToArray();
            if (method.Name == "GetEnumerator" && _target is IEnumerable items)
            {
                // Items come back as the type the collection's Item method returns.
                Type element = new[] { _interface }.Concat(_interface.GetInterfaces())
                    .Select(i => i.GetMethod("Item")?.ReturnType).FirstOrDefault(t => t != null) ?? typeof(object);
                return items.Cast<object>().Select(i => Wrap(i, element)).ToList().GetEnumerator();
            }
            MethodInfo target = _target.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == method.Name && m.GetParameters().Length == plain.Length);
            if (target == null)
                throw new NotImplementedException(_interface.Name + "." + method.Name + " is not in the Visual Studio stand-in.");
            try
            {
                return Wrap(target.Invoke(_target, plain), method.ReturnType);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
