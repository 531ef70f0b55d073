// This stops a warning because of the empty namespace.

class ProcessedByFody
{
    /// <summary>
    /// Only carries these version strings; nothing in this file reads them.
    /// </summary>
    internal const string FodyVersion = "2.0.6";
    internal const string Costura = "1.4.1.0";
}
