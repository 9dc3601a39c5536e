using System;
using System.Collections.Generic;
using Finkit.ManicTime.Shared.Logging;

namespace Shared.ScreenshotStorage.LocalDisk
{
    internal static partial class LocalDiskScreenshotStorageHelper
    {
        /// <summary>
        /// Moves to the next item; at the end or at a TException (logged) the enumerator is
        /// disposed and set to null, and false is returned from then on.
        /// </summary>
        private static bool HandleUntilFirstException<T, TException>(out T current, ref IEnumerator<T> enumerator) where TException : Exception
        {
            current = default(T);
            if (enumerator == null) return false;
            try
            {
                if (enumerator.MoveNext())
                {
                    current = enumerator.Current;
                    return true;
                }
            }
            catch (TException e)
            {
                ApplicationLog.WriteError(e);
            }
            enumerator.Dispose();
            enumerator = null;
            return false;
        }
    }
}
