/*
 * Holds one disposable value, set only by the constructor, and disposes that value when the
 * wrapper is disposed.
 */
using System;

namespace QianchuanAuto
{
    internal sealed class RetainedVideoWorkspace<T> : IDisposable where T : IDisposable
    {
        internal T Business { get; private set; }

        internal RetainedVideoWorkspace(T business)
        {
            Business = business;
        }

        public void Dispose()
        {
            Business.Dispose();
        }
    }
}
