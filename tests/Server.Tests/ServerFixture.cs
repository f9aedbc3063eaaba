namespace Server.Tests;

/// <summary>
/// One server for all the tests of a class.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public TestServer Server { get; } = TestServer.Start();

    public void Dispose() => Server.Dispose();
}
