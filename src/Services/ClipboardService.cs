using System.Windows;

namespace RsaKeyGenerationStudio.Services;

public class ClipboardService : IClipboardService
{
    public void SetText(string text)
    {
        Clipboard.SetText(text);
    }
}
