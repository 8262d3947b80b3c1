namespace FenreRix.PSLanguage
{
    /// <summary>
    /// Indexes of the member list images (the editor's reflection image list) for the items the
    /// language adds itself.
    /// </summary>
    public enum ProtectedKnownImages
    {
        Operator = 20,
        AutoVar = 22
    }
}
