/*
 * Runs an update and reports completion through OnUpdateFinish with a bool.
 */
using System;

namespace FenreRix.Controls
{
    public interface IUpdater
    {
        void Update();
        event EventHandler<TypedEventArgs<bool>> OnUpdateFinish;
    }
}
