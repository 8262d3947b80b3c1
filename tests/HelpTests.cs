using System.IO;
using System.Management.Automation.Runspaces;
using System.Xml.Xsl;
using FenreRix.Engine.Shared;
using FenreRix.ScriptEditor.Shared;
using Xunit;

namespace ScriptEditor.Tests
{
    /// <summary>
    /// The help window's pages: help from the session, filled into the templates and shown
    /// through their stylesheets, as the browser shows them.
    /// </summary>
    public class HelpTests
    {
        private static string Page(object help)
        {
            DataToXML page = new DataToXML();
            page.FillData(help);
            XslCompiledTransform schema = new XslCompiledTransform();
            // The page names its stylesheet, copied beside it.
            schema.Load(Path.Combine(Path.GetDirectoryName(page.Path), help is AboutHelpInfo ? "schema_.xsl" : "schema.xsl"));
            StringWriter html = new StringWriter();
            schema.Transform(page.Path, null, html);
            File.Delete(page.Path);
            return html.ToString();
        }

        [Fact]
        public void CommandHelpComesOutAsAPage()
        {
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.Open();
                string html = Page(HelpData.Get(runspace, "Get-ChildItem"));
                Assert.Contains("<title>Get-ChildItem</title>", html);
                Assert.Contains("<h2>Synopsis</h2>", html);
                Assert.Contains("Get-ChildItem [[-Path] &lt;string[]&gt;] [[-Filter] &lt;string&gt;]", html);
                Assert.Contains("<h3>-Filter &lt;string&gt;</h3>", html);
                // A word that names several commands: the page of the first, all of it.
                CmdLetHelpInformer shared = (CmdLetHelpInformer)HelpData.Get(runspace, "Path");
                Assert.Equal(Page(HelpData.Get(runspace, shared.Details.Name)), Page(shared));

                // The help PowerShell makes up for a command without help content has no examples.
                runspace.CreatePipeline("function Test-Help { <#\n.SYNOPSIS\nSays hello.\n.EXAMPLE\nTest-Help -Name World\n#>\n"
                    + "param([Parameter(Mandatory = $true)][string] $Name) }").Invoke();
                html = Page(HelpData.Get(runspace, "Test-Help"));
                Assert.Contains("<p>Says hello.</p>", html);
                Assert.Contains("Test-Help [-Name] &lt;String&gt; [&lt;CommonParameters&gt;]", html);
                Assert.Contains("<pre>Test-Help -Name World</pre>", html);
            }
        }

        [Fact]
        public void AboutTopicLinksToTheTopicsItNames()
        {
            string html = Page(new AboutHelpInfo("TOPIC\n    about_Test\n\nSEE ALSO\n    about_Variables\n"));
            Assert.Contains("    about_Test\n", html);
            Assert.Contains("<a href=\"about_Variables\">about_Variables</a>", html);
        }
    }
}
