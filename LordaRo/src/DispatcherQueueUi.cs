using System;
using Microsoft.UI.Dispatching;
using LordaRo.AppModel;

namespace LordaRo;

/// <summary>Runs a background result's continuation on the UI thread it must touch.</summary>
internal sealed class DispatcherQueueUi(DispatcherQueue queue) : IUiDispatcher
{
    /// <summary>
    /// Returns false when the queue no longer accepts work, such as after the UI thread shut down;
    /// the action then never runs.
    /// </summary>
    public bool Post(Action action)
        => queue.TryEnqueue(() => action());
}
