using System;
using System.Windows.Forms;

public class InterfaceArquivosFirmware : IDisposable
{
    /// <summary>
    /// Static, so the loaded firmware image is shared by every instance and stays set after an
    /// instance is disposed.
    /// </summary>
    public static byte[] flash_arquivofirmware;
    public string equipamento;
    public uint versao_minima_bootloader;
    public uint nova_versao_firmware;
    public string versao_firmware_novo;
    static byte[] flash_cfgbits;
    int tamanho, num_linhas;
    static byte[] flash_arquivofsw;

    // Creates a new instance of InterfaceArquivosFirmware.
    public InterfaceArquivosFirmware()
    {
    }

    // Releases the resources used by the InterfaceArquivosFirmware.
    protected virtual void Dispose(bool e)
    {
    }

    #region IDisposable Members

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
