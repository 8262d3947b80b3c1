/*
 * Carries the locker whose state changed; Locker always passes itself.
 */
using System;

namespace FenreRix.UI.Controls.Base
{
    public class LockerEventArgs: EventArgs
    {
        public LockerEventArgs(ILocker locker)
        {
            Locker = locker;
        }

        public ILocker Locker { get; private set; }
    }
}
