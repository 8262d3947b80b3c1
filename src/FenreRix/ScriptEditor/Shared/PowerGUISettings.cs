/*
 * Initializes the shared settings manager, handing it a callback that reports a configuration
 * error in a Yes/No message box.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Xml.Serialization;

using FenreRix.Engine;
using FenreRix.UI.Controls.Base;
using FenreRix.ScriptEditor.Shared.Properties;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared
{
    public class PowerGUISettings
    {
        public static void InitSettings(SettingsManager _settings)
        {
            SettingsManager.InitSettings(_settings, 
                delegate(string msg)
                {
                    // The callback returns true only when the user picks Yes; the message is
                    // followed by a blank line and the configuration-error description.
                    return MessageBox.Show(msg + Environment.NewLine + Environment.NewLine + Resources.DESC_CONFIG_ERROR, Resources.CaptionError,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes;
                }
            );
        }

    }
}
