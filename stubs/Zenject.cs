// Stand-in for Zenject: a small working injection container. Bindings serve their contracts by
// constructor and [Inject] field injection; a child container falls back to its parent.
using System.Reflection;

namespace Zenject {

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Constructor)]
    public class InjectAttribute : Attribute { }

    public interface IInitializable { void Initialize(); }
    public interface ITickable { void Tick(); }
    public interface ILateTickable { void LateTick(); }

    public class SceneContext {
        public SceneContext(DiContainer container) => Container = container;

        public DiContainer Container { get; }
    }

    public abstract class Installer<TDerived> where TDerived : Installer<TDerived> {
        [Inject]
        protected DiContainer Container;

        public abstract void InstallBindings();

        public static void Install(DiContainer container) => container.Instantiate<TDerived>().InstallBindings();
    }

    public class Binding {
        private readonly DiContainer _container;
        private readonly Type _concrete;
        private object _instance;
        private bool _single;
        private (Type Type, object Value)[] _arguments = { };

        internal Binding(DiContainer container, Type concrete, IEnumerable<Type> contracts) {
            _container = container;
            _concrete = concrete;
            Contracts = contracts.ToArray();
        }

        private Type[] Contracts { get; }
        private Type Consumer { get; set; }

        /// <summary>Whether this binding serves the contract to the consumer (null when resolved directly).</summary>
        internal bool Serves(Type contract, Type consumer) => Contracts.Contains(contract) && (Consumer == null || Consumer == consumer);

        public Binding FromInstance(object instance) {
            _instance = instance;
            return this;
        }

        public Binding AsSingle() {
            _single = true;
            return this;
        }

        public Binding WithArguments<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3) {
            _arguments = new (Type, object)[] { (typeof(T1), arg1), (typeof(T2), arg2), (typeof(T3), arg3) };
            return this;
        }

        public Binding WhenInjectedInto<T>() {
            Consumer = typeof(T);
            return this;
        }

        public void NonLazy() => Get();

        internal object Get() {
            if (_instance != null) return _instance;
            var instance = _container.Instantiate(_concrete, _arguments);
            if (_single) _instance = instance;
            return instance;
        }
    }

    public class DiContainer {
        private readonly DiContainer _parent;
        private readonly List<Binding> _bindings = new();

        public DiContainer(DiContainer parent = null) => _parent = parent;

        public DiContainer CreateSubContainer() => new DiContainer(this);

        public Binding Bind<T>() => Add(typeof(T), new[] { typeof(T) });

        public Binding BindInterfacesAndSelfTo<T>() => Add(typeof(T), typeof(T).GetInterfaces().Prepend(typeof(T)));

        public Binding BindInstance<T>(T instance) => Bind<T>().FromInstance(instance);

        public T Resolve<T>() => (T)Resolve(typeof(T), null);

        public bool HasBinding<T>() => Find(typeof(T), null) != null;

        public List<T> ResolveAll<T>() =>
            _bindings.Where(b => b.Serves(typeof(T), null)).Select(b => (T)b.Get()).ToList();

        public T Instantiate<T>() => (T)Instantiate(typeof(T), new (Type, object)[] { });

        internal object Instantiate(Type type, IEnumerable<(Type Type, object Value)> arguments) {
            var unused = arguments.ToList();
            var constructor = type.GetConstructors()
                .OrderByDescending(c => c.IsDefined(typeof(InjectAttribute)))
                .ThenByDescending(c => c.GetParameters().Length)
                .First();
            var values = constructor.GetParameters().Select(p => {
                var index = unused.FindIndex(a => p.ParameterType.IsAssignableFrom(a.Type));
                if (index < 0) return Resolve(p.ParameterType, type);
                var value = unused[index].Value;
                unused.RemoveAt(index);
                return value;
            }).ToArray();
            var instance = constructor.Invoke(values);
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                if (field.IsDefined(typeof(InjectAttribute))) field.SetValue(instance, Resolve(field.FieldType, type));
            }
            return instance;
        }

        private Binding Add(Type concrete, IEnumerable<Type> contracts) {
            var binding = new Binding(this, concrete, contracts);
            _bindings.Add(binding);
            return binding;
        }

        private Binding Find(Type contract, Type consumer) =>
            _bindings.FirstOrDefault(b => b.Serves(contract, consumer))
            ?? _parent?.Find(contract, consumer);

        private object Resolve(Type contract, Type consumer) {
            if (contract == typeof(DiContainer)) return this;
            var binding = Find(contract, consumer)
                ?? throw new InvalidOperationException($"Unable to resolve {contract.Name}{(consumer == null ? "" : " for " + consumer.Name)}");
            return binding.Get();
        }
    }

}
