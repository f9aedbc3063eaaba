namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Which documents of a collection a query reads; All reads every one.
/// </summary>
public class DocumentQuery
{
    public static DocumentQuery All { get; } = new();
}
