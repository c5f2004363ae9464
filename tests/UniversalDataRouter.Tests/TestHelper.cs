/*
 * Waits for conditions that the code under test reaches on threads or tasks of its own.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace UniversalDataRouter.Tests
{
    internal static class TestHelper
    {
        public static bool Eventually(Func<bool> condition, int timeoutMilliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
