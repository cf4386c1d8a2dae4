namespace RsaKeyGenerationStudio.Services;

public interface IClipboardService
{
    void SetText(string text);
}
