/*
 * Registers KeyLicenseProvider as a singleton and LicenseInfoProvider as the single
 * LicenseDataProvider.
 */
using Autofac;

class LicensingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<KeyLicenseProvider>().SingleInstance();
        builder.RegisterType<LicenseInfoProvider>().As<LicenseDataProvider>().SingleInstance();
    }
}
