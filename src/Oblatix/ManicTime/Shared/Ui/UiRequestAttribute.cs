namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Marks a type as a request the UI may send to ui-api/requests/{type name}.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class UiRequestAttribute : Attribute
{
    public UiRequestAttribute(UiRequestAccess access = UiRequestAccess.Authenticated)
    {
        Access = access;
    }

    public UiRequestAccess Access { get; }
}
