/*
 * Collects events from an extension that match a subscription list, so tests can wait for them.
 * OnEventReceived enqueues each matching event and releases a semaphore once per event. Each wait
 * method waits on that semaphore, with a timeout and a cancellation source, and then tries to
 * dequeue one event. If nothing arrived, it returns null. ClearQueue resets the queue and the
 * semaphore count together.
 */
using Genetec.UnitCertificationTool.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ExtensionTests
{
    public class ExtensionEventObserver: ExtensionWrapper.IEventObserver
    {
        public ConcurrentQueue<ExtensionEvent> EventQueue { get; private set; } = new ConcurrentQueue<ExtensionEvent>();

        /// <summary>
        /// The count starts at zero and goes up by one for each queued event, so waiting on it
        /// means waiting for an event.
        /// </summary>
        private SemaphoreSlim m_eventReceivedSemaphore = new SemaphoreSlim(0);
        private List<ExtensionEvent> m_subscribedEvents;

        public ExtensionEventObserver(List<ExtensionEvent> subscribedEvents)
        {
            m_subscribedEvents = subscribedEvents;
        }

        public async Task<ExtensionEvent> WaitForAnySubscribedEvent(CancellationToken cancellationToken, int timeout)
        {
            ExtensionEvent receivedEvent = null;
            // With an empty subscription list, no event can ever be queued, so this returns null
            // at once instead of waiting.
            if (m_subscribedEvents.Any())
            {
                await m_eventReceivedSemaphore.WaitAsync(timeout, cancellationToken);
                EventQueue.TryDequeue(out receivedEvent);
            }
            return receivedEvent;
        }

        public async Task<ExtensionEvent> WaitForAnySubscribedEvent(WaitHandle[] cancellationWaitHandles, int timeout)
        {
            CancellationTokenSource semaphorecancellationTokenSource = new CancellationTokenSource();
            CancellationToken semaphoreCancellationToken = semaphorecancellationTokenSource.Token;

            ExtensionEvent receivedEvent = null;
            if (m_subscribedEvents.Any())
            {
                // A background task watches the caller's wait handles and cancels the semaphore
                // wait when any handle is signalled or the timeout passes. The task is not
                // awaited.
                Task.Run(() =>
                {
                    WaitHandle.WaitAny(cancellationWaitHandles, timeout);
                    semaphorecancellationTokenSource.Cancel();
                });

                // The boolean result is ignored. On timeout, TryDequeue below simply finds nothing
                // and receivedEvent stays null.
                await m_eventReceivedSemaphore.WaitAsync(timeout, semaphoreCancellationToken);

                EventQueue.TryDequeue(out receivedEvent);
            }
            return receivedEvent;
        }

        public void OnEventReceived(ExtensionEvent receivedEvent)
        {
            if (receivedEvent == null)
                return;

            if (IsSubscribed(receivedEvent))
            {
                EventQueue.Enqueue(receivedEvent);
                m_eventReceivedSemaphore.Release();
            }
        }

        public void ClearQueue()
        {
            EventQueue = new ConcurrentQueue<ExtensionEvent>();
            // This drains the released counts without blocking, so the semaphore count matches the
            // new empty queue.
            while (m_eventReceivedSemaphore.Wait(0)) { }
        }

        private bool IsSubscribed(ExtensionEvent receivedEvent)
        {
            // An event matches only when both its Type and its Guid equal those of one subscribed
            // entry.
            return m_subscribedEvents.Any(e => e.Type == receivedEvent.Type && e.Guid == receivedEvent.Guid);
        }
    }
}
