/*
 * Wraps a private multicast delegate in two small classes: LoadEvent appends handlers, ClearEvent
 * drops them all, and CallThisEvent runs them synchronously on the caller's thread in the order
 * they were added. EventClass1 follows the same pattern but passes one EventArgs through to every
 * handler.
 */
using System;

namespace GarreVik
{
    /// <summary>
    /// 无参数事件：LoadEvent添加处理函数，CallThisEvent在调用者线程上依次调用
    /// </summary>
    public class EventClass
    {
        /// <summary>
        /// 事件处理函数
        /// </summary>
        public delegate void theEventDelegate();

        private event theEventDelegate theEvent;

        /// <summary>
        /// 添加处理函数
        /// </summary>
        public void LoadEvent(theEventDelegate handler)
        {
            // Adding the same handler twice makes it run twice per call.
            theEvent += handler;
        }

        /// <summary>
        /// 清除所有处理函数
        /// </summary>
        public void ClearEvent()
        {
            // After this, CallThisEvent does nothing until a handler is loaded again.
            theEvent = null;
        }

        /// <summary>
        /// 触发事件
        /// </summary>
        public void CallThisEvent()
        {
            // Copying to a local first means a concurrent ClearEvent between the check and the
            // call cannot cause a null invocation.
            theEventDelegate handler = theEvent;
            if (handler != null)
            {
                handler();
            }
        }
    }

    /// <summary>
    /// 带参数事件：LoadEvent添加处理函数，CallThisEvent在调用者线程上依次调用
    /// </summary>
    public class EventClass1
    {
        /// <summary>
        /// 事件处理函数
        /// </summary>
        public delegate void theEventDelegate(EventArgs e);

        private event theEventDelegate theEvent;

        /// <summary>
        /// 添加处理函数
        /// </summary>
        public void LoadEvent(theEventDelegate handler)
        {
            theEvent += handler;
        }

        /// <summary>
        /// 清除所有处理函数
        /// </summary>
        public void ClearEvent()
        {
            theEvent = null;
        }

        /// <summary>
        /// 触发事件
        /// </summary>
        public void CallThisEvent(EventArgs e)
        {
            theEventDelegate handler = theEvent;
            if (handler != null)
            {
                // Each handler receives the same e instance.
                handler(e);
            }
        }
    }
}
