namespace Calvoro.PT.Utils;

using System;

/// <summary>
/// Thread-safe wrap around default <see cref="System.Lazy{T}"/> class.
///
/// Provides "on demand" object allocation with the ability to create this object when necessary.
/// Supports the release of object allocation, while keeping the ability to reinitialize the object.
/// </summary>
/// <typeparam name="T"></typeparam>
public sealed class Lazy<T>
where T : class
{
    /// <summary>
    /// Guards both fields together, so a reader never sees the flag set while value_ is stale.
    /// </summary>
    private readonly object valueLock_ = new();

    private readonly Func<T> createValueFunc_;
    /// <summary>
    /// Kept apart from value_ so a factory that returns null still counts as created and is not
    /// invoked again.
    /// </summary>
    private bool isValueCreated_;
    private T? value_;

    public Lazy(Func<T> createValue)
    {
        if (createValue == null)
        {
            throw new ArgumentNullException(nameof(createValue));
        }

        createValueFunc_ = createValue;
    }

    public T Value
    {
        get
        {
            lock (valueLock_)
            {
                if (!isValueCreated_)
                {
                    // The factory runs under the lock, so concurrent first readers invoke it once.
                    // It must not read Value itself: the lock is re-entrant and the flag is not
                    // yet set.
                    value_ = createValueFunc_.Invoke();
                    isValueCreated_ = true;
                }

                // Read under the lock, so a Release on another thread cannot null it in between.
                // Compiler requests to supress an error: "value may be null"
#pragma warning disable CS8603
                return value_;
#pragma warning restore CS8603
            }
        }
    }

    /// <summary>
    /// The next Value read calls the factory again. The old instance is only dropped, not disposed.
    /// </summary>
    public void Release()
    {
        lock (valueLock_)
        {
            value_ = null;
            isValueCreated_ = false;
        }
    }

    public bool IsValueCreated
    {
        get
        {
            lock (valueLock_)
            {
                return isValueCreated_;
            }
        }
    }
}
