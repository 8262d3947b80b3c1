/*
 * Provides a shell that passes false for the format-command flag to its base class, can be built
 * from a host name or from an existing host, and on initialization does nothing except store the
 * settings it is given.
 */
using System.CodeDom;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared
{
    public class AuxiliaryMonadShell : MonadShellWithCallbackSupport
    {

        public AuxiliaryMonadShell(string hostName)
            : base(new MonadHost(null, hostName), false)
        {
        }

        public AuxiliaryMonadShell(MonadHostBase hostBase)
            : base(hostBase, false)
        {

        }

        protected override void InitializeShell(SettingsManager settings)
        {
            m_Settings = settings;
        }

    }
}
