// Stand-in for the engine library: ServiceLib.Events, the app-wide event channels (AppEvents) and EventChannel<T>.
using ServiceLib.Models.Dto;

namespace ServiceLib.Events;

/// <summary>A broadcast channel: Publish hands a value to every current subscriber of AsObservable().</summary>
public sealed class EventChannel<T> : IObservable<T>
{
    private IObserver<T>[] _observers = [];
    private readonly object _gate = new();

    public IObservable<T> AsObservable() => this;

    public void Publish(T value)
    {
        foreach (var o in Volatile.Read(ref _observers)) o.OnNext(value);
    }

    /// <summary>Publishes the default value: the signal of a value-less channel (RxVoid).</summary>
    public void Publish() => Publish(default!);

    public IDisposable Subscribe(IObserver<T> observer)
    {
        lock (_gate) _observers = [.. _observers, observer];
        return new Unsubscriber(() => { lock (_gate) _observers = _observers.Where(o => o != observer).ToArray(); });
    }

    private sealed class Unsubscriber(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}

public static class AppEvents
{
    /// <summary>The app is asked to close (value: closed by the user); the start subscribes and closes the app.</summary>
    public static readonly EventChannel<bool> ShutdownRequested = new();

    /// <summary>Live traffic figures, one per statistics tick (published by the engine control).</summary>
    public static readonly EventChannel<ServerSpeedItem> DispatcherStatisticsRequested = new();
}
