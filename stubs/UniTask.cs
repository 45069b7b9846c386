// Stand-in for UniTask, which no served package holds: a UniTask runs over a Task.
using System.Runtime.CompilerServices;

namespace Cysharp.Threading.Tasks {

    public readonly struct UniTask {
        private readonly Task _task;

        public UniTask(Task task) => _task = task;

        public static UniTask CompletedTask => new UniTask(Task.CompletedTask);
        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(Task.FromResult(value));

        public TaskAwaiter GetAwaiter() => _task.GetAwaiter();
    }

    public readonly struct UniTask<T> {
        private readonly Task<T> _task;

        public UniTask(Task<T> task) => _task = task;

        public TaskAwaiter<T> GetAwaiter() => _task.GetAwaiter();
    }

}
