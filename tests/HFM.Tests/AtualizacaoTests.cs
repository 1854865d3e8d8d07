/*
 * Tests a firmware update through the meter simulator and the parsing of FSW files, which are
 * three header lines followed by Intel HEX records. Registro builds one record. EscreveFSW
 * assembles a whole file from a random image plus configuration-bit records. The tests either send
 * that file to the simulator through the shared Medidor or open it with InterfaceArquivosFirmware.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Medidor comes from the xUnit "Medidor" collection, so these tests share it with the other
/// classes in that collection, and xUnit runs them one at a time.
/// </summary>
[Collection("Medidor")]
public class AtualizacaoTests
{
    readonly Medidor medidor;

    public AtualizacaoTests(Medidor medidor)
    {
        this.medidor = medidor;
    }

    static byte[] Imagem()
    {
        // 30720 bytes split into 1920 records of 16; the fixed seed gives the same image on each
        // run.
        byte[] imagem = new byte[30720];
        new Random(7).NextBytes(imagem);
        return imagem;
    }

    /// <summary>
    /// Builds an Intel HEX record: a colon, the byte count, a 16-bit address, the type, the data
    /// and a checksum that brings the byte sum to zero. The byte cast keeps only the low 8 bits, so
    /// the address adds its two low bytes. For example, the end record has count 0 and type 1, sums
    /// to 1 and gets checksum FF, giving :00000001FF.
    /// </summary>
    static string Registro(uint endereco, byte tipo, byte[] dados, int inicio, int quantidade)
    {
        StringBuilder linha = new StringBuilder(":");
        byte soma = (byte)(quantidade + (endereco >> 8) + endereco + tipo);
        linha.AppendFormat("{0:X2}{1:X4}{2:X2}", quantidade, endereco & 0xFFFF, tipo);
        for (int i = 0; i < quantidade; i++)
        {
            linha.AppendFormat("{0:X2}", dados[inicio + i]);
            soma += dados[inicio + i];
        }
        return linha.AppendFormat("{0:X2}", (byte)-soma).ToString();
    }

    /// <summary>Arquivo FSW da imagem, com registros de bits de configuração em 0x300000.</summary>
    static string EscreveFSW(string nome, byte[] imagem, params string[] registros_extras)
    {
        // Header: a 12-character equipment name, new firmware version 2.08 and minimum bootloader
        // 1.00, which the parser reads as 208 and 100.
        StringBuilder texto = new StringBuilder("HFM2030     \n2.08\n1.00\n");
        for (int endereco = 0; endereco < imagem.Length; endereco += 16)
            texto.Append(Registro((uint)endereco, 0, imagem, endereco, 16)).Append('\n');
        // The type 04 record sets the upper address to 0x0030, so the two bytes that follow land
        // at 0x300000, outside the image.
        texto.Append(Registro(0, 4, new byte[] { 0x00, 0x30 }, 0, 2)).Append('\n');
        texto.Append(Registro(0, 0, new byte[] { 0x12, 0x34 }, 0, 2)).Append('\n');
        foreach (string registro in registros_extras)
            texto.Append(registro).Append('\n');
        // The end-of-file record comes after any extra records.
        texto.Append(":00000001FF\n");
        string arquivo = Medidor.Temporario(nome);
        File.WriteAllText(arquivo, texto.ToString());
        return arquivo;
    }

    [Fact]
    public void AtualizaOSoftwareDoMedidor()
    {
        byte[] imagem = Imagem();
        string fsw = EscreveFSW("novo.fsw", imagem);
        string flash = Medidor.Temporario("flash.bin");
        // Removing the flash file makes the final comparison depend only on what the update
        // writes.
        File.Delete(flash);
        // The simulated meter runs software 2.07, older than the file's 2.08, with bootloader
        // 1.05, above the 1.00 minimum.
        medidor.IniciaSimulador("--software 2.07 --bootloader 1.05 --flash " + flash);

        ManualResetEvent fim = new ManualResetEvent(false);
        _EventHandler_FimAtualizacao aoTerminar = () => fim.Set();
        medidor.atualizacao.EventoFimAtualizacao += aoTerminar;
        medidor.atualizacao.OnEventoIniciaUpdate(fsw);
        // Waits at most 60 s for the update to signal through EventoFimAtualizacao.
        bool terminou = fim.WaitOne(60000);
        // Unsubscribing keeps this handler off the shared fixture for later tests.
        medidor.atualizacao.EventoFimAtualizacao -= aoTerminar;

        Assert.True(terminou);
        Assert.Equal("Atualização de software finalizada com sucesso.", medidor.atualizacao.avisos_atualizacao_firmware);
        // The flash holds exactly the image; the configuration bytes at 0x300000 are not in it.
        Assert.Equal(imagem, File.ReadAllBytes(flash));
    }

    [Fact]
    public void AbreArquivoFSWConfereOsRegistros()
    {
        InterfaceArquivosFirmware firmware = new InterfaceArquivosFirmware();
        byte[] imagem = Imagem();

        // os bits de configuração (0x300000) ficam fora da imagem
        Assert.True(firmware.AbreArquivoFSW(EscreveFSW("bom.fsw", imagem)));
        // flash_arquivofirmware is static, so it is shared by every InterfaceArquivosFirmware
        // instance.
        Assert.Equal(imagem, InterfaceArquivosFirmware.flash_arquivofirmware);
        Assert.Equal("HFM2030     ", firmware.equipamento);
        Assert.Equal(208u, firmware.nova_versao_firmware);
        Assert.Equal(100u, firmware.versao_minima_bootloader);

        // checksum errado
        Assert.False(firmware.AbreArquivoFSW(EscreveFSW("checksum.fsw", imagem, ":0200000400007A")));
        // dado fora da flash e dos bits de configuração
        string fora = Registro(0, 4, new byte[] { 0x00, 0x01 }, 0, 2) + "\n" + Registro(0, 0, new byte[] { 1 }, 0, 1);
        // The bad-checksum record above ends in 7A, where count 02 plus type 04 needs FA. Here a
        // type 04 record with 0x0001 moves the base to 0x10000, which is past the 0x7800-byte
        // image and below 0x300000.
        Assert.False(firmware.AbreArquivoFSW(EscreveFSW("fora.fsw", imagem, fora)));
    }
}
