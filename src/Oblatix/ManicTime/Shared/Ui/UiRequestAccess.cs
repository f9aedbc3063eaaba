namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    Authenticated,
    NoAuthentication
}
