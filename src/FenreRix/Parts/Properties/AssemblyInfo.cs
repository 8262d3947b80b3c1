using System.Runtime.CompilerServices;

// The details-page part's settings are bound through internal members; its tests and the
// example that plays the admin console's part use them as the part's view model does.
[assembly: InternalsVisibleTo("ScriptEditor.Tests")]
[assembly: InternalsVisibleTo("PartsHostExample")]
