using TradeAssistant.Core;

namespace TradeAssistant.Tests;

// A real session on a temporary data root with the first administrator logged in; shared by the tests of one class.
public sealed class TestSession : IDisposable
{
    public const string Password = "Admin-Password-123";
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ta-test-" + Guid.NewGuid().ToString("N"));
    public readonly AppSession S;
    public TestSession() { S = new AppSession(Root); S.Auth.InitializeAdministrator("admin", Password); if (S.Auth.CurrentUser == null) S.Auth.Login("admin", Password); }
    public void Dispose() { S.Dispose(); try { Directory.Delete(Root, true); } catch (IOException) { } }
}
