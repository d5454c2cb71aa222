// Stand-in for Zenject, the dependency-injection container: the binding forms, injection and factories that the project uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zenject {
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
    public class InjectAttribute : Attribute {
    }

    // Stays null when nothing is bound.
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
    public class InjectOptionalAttribute : Attribute {
    }

    public interface IInitializable {
        void Initialize();
    }

    public class DiContainer {
        internal readonly Dictionary<Type, Func<object>> _providers = new Dictionary<Type, Func<object>>();
        internal readonly HashSet<Type> _onNewGameObject = new HashSet<Type>();

        public DiContainer() {
            _providers[typeof(DiContainer)] = () => this;
        }

        public BindingBuilder Bind<TContract>() => new BindingBuilder(this, typeof(TContract));
        public void BindInstance<TContract>(TContract instance) => Bind<TContract>().FromInstance(instance);

        public BindingBuilder BindFactory<TValue, TFactory>() where TFactory : PlaceholderFactory<TValue> => BindFactory(typeof(TValue), typeof(TFactory));

        public BindingBuilder BindFactory<TParam1, TParam2, TParam3, TValue, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TParam2, TParam3, TValue> => BindFactory(typeof(TValue), typeof(TFactory));

        // The factory is single; the builder returned is for what it makes.
        private BindingBuilder BindFactory(Type value, Type factory) {
            new BindingBuilder(this, factory).AsSingle();
            return new BindingBuilder(this, value);
        }

        public T Resolve<T>() => (T) Resolve(typeof(T), false);

        private object Resolve(Type type, bool optional) {
            if (_providers.TryGetValue(type, out var provider)) {
                return provider();
            }

            // Zenject throws its own ZenjectException here.
            return optional ? null : throw new InvalidOperationException($"Unable to resolve {type}");
        }

        // A component is not made with new: only where its binding asks for a new GameObject of its own.
        public T Instantiate<T>(params object[] extraArgs) => (T) Instantiate(typeof(T), extraArgs);

        /// <summary>
        /// Zenject's Instantiate refuses every Component type; this one accepts types marked by
        /// FromNewComponentOnNewGameObject.
        /// </summary>
        internal object Instantiate(Type type, object[] extraArgs) {
            // Only a parameterless constructor is used, and extra arguments reach inject methods
            // only; Zenject also fills constructor parameters from bindings and extra arguments.
            var instance = !typeof(Component).IsAssignableFrom(type) ? Activator.CreateInstance(type)
                : _onNewGameObject.Contains(type) ? new GameObject(type.Name).AddComponent(type)
                : throw new InvalidOperationException($"Unable to make the component {type} with new");
            Inject(instance, extraArgs);
            return instance;
        }

        public T InstantiateComponent<T>(GameObject gameObject) where T : Component {
            var component = gameObject.AddComponent<T>();
            Inject(component);
            return component;
        }

        // Fields and properties first, then methods, whose parameters take the extra arguments of their type in order.
        public void Inject(object injectable, params object[] extraArgs) {
            var args = extraArgs.ToList();
            var members = new List<MemberInfo>();
            for (var type = injectable.GetType(); type != null; type = type.BaseType) {
                members.AddRange(type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                 BindingFlags.DeclaredOnly));
            }

            foreach (var member in members.OrderBy(member => member is MethodInfo)) {
                var optional = member.IsDefined(typeof(InjectOptionalAttribute));
                if (!optional && !member.IsDefined(typeof(InjectAttribute))) {
                    continue;
                }

                switch (member) {
                    case FieldInfo field:
                        field.SetValue(injectable, Resolve(field.FieldType, optional));
                        break;
                    case PropertyInfo property:
                        property.SetValue(injectable, Resolve(property.PropertyType, optional));
                        break;
                    case MethodInfo method:
                        method.Invoke(injectable, method.GetParameters()
                            .Select(parameter => Take(args, parameter.ParameterType) ?? Resolve(parameter.ParameterType, optional))
                            .ToArray());
                        break;
                }
            }
        }

        private static object Take(List<object> args, Type type) {
            var index = args.FindIndex(type.IsInstanceOfType);
            if (index < 0) {
                return null;
            }

            var arg = args[index];
            args.RemoveAt(index);
            return arg;
        }
    }

    public class BindingBuilder {
        private readonly DiContainer _container;
        private readonly Type _contract;
        private Type _concrete;

        internal BindingBuilder(DiContainer container, Type contract) {
            _container = container;
            _contract = _concrete = contract;
        }

        public BindingBuilder To<TConcrete>() {
            _concrete = typeof(TConcrete);
            return this;
        }

        /// <summary>
        /// A binding gets a provider only through AsSingle or FromInstance, so one with neither, or
        /// with this call alone, resolves to nothing; Zenject treats a binding with no scope as
        /// transient.
        /// </summary>
        public BindingBuilder FromNewComponentOnNewGameObject() {
            _container._onNewGameObject.Add(_concrete);
            return this;
        }

        // One instance, made when first asked for.
        public void AsSingle() {
            object single = null;
            _container._providers[_contract] = () => single ??= _container.Instantiate(_concrete, new object[0]);
        }

        public void FromInstance(object instance) => _container._providers[_contract] = () => instance;
    }

    public abstract class PlaceholderFactoryBase<TValue> {
        [Inject] private DiContainer _container;

        protected TValue CreateInternal(params object[] args) => (TValue) _container.Instantiate(typeof(TValue), args);
    }

    public class PlaceholderFactory<TValue> : PlaceholderFactoryBase<TValue> {
        public virtual TValue Create() => CreateInternal();
    }

    public class PlaceholderFactory<TParam1, TParam2, TParam3, TValue> : PlaceholderFactoryBase<TValue> {
        public virtual TValue Create(TParam1 param1, TParam2 param2, TParam3 param3) => CreateInternal(param1, param2, param3);
    }

    public abstract class MonoInstaller : MonoBehaviour {
        [Inject] protected DiContainer Container { get; set; }

        public virtual void InstallBindings() {
        }
    }
}
