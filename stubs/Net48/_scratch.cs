namespace System.Security.Cryptography { internal sealed class AesGcm : IDisposable { public void Dispose(){} } }
namespace Launcher.Win { internal sealed class HubView : UserControl {} }
