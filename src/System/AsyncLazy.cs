/*
 * Starts the factory once, through Task.Factory.StartNew, on the first read of Value, and lets the
 * instance itself be awaited; Unwrap flattens async factories.
 */
using System.Runtime.CompilerServices;

namespace System;

public class AsyncLazy<T> : Lazy<Task<T>>
{
    public AsyncLazy(Func<T> factory)
        : base(() => Task.Factory.StartNew(factory))
    {
    }

    public AsyncLazy(Func<Task<T>> factory)
        : base(() => Task.Factory.StartNew(factory).Unwrap())
    {
    }

    public TaskAwaiter<T> GetAwaiter()
    {
        return Value.GetAwaiter();
    }
}
