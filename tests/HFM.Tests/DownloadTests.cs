/*
 * Tests measurement download over Modbus from the meter simulator, which the constructor starts
 * for every test with a fixed file of two folders and three measurements. Most tests start the
 * transfer, wait on a ManualResetEvent set from a Modbus event, then check Dados or the Modbus
 * state. Two tests instead set Modbus fields directly to force a single state-machine step or a
 * timer tick.
 */
using System.IO;
using System.Threading;
using Xunit;

[Collection("Medidor")]
public class DownloadTests
{
    readonly Medidor medidor;

    public DownloadTests(Medidor medidor)
    {
        this.medidor = medidor;
        // xUnit builds a new instance per test, so each test starts the simulator with this file.
        // Folder lines start with PASTA; measurement lines hold
        // name;umidade;especificacao;latitude;longitude.
        string arquivo = Medidor.Temporario("medicoes.txt");
        File.WriteAllText(arquivo,
            "PASTA LOTE 1\n" +
            "AMOSTRA 1;234;1;023° 30.5000' S;046° 37.0000' W\n" +
            "AMOSTRA 2;187;1;001° 05.0250' N;010° 00.1234' E\n" +
            "PASTA LOTE 2\n" +
            "MEDIA;210;2;000° 00.0000' S;000° 00.0000' W\n");
        medidor.IniciaSimulador("--arquivo " + arquivo);
    }

    [Fact]
    public void TransfereTodasAsPastasEMedicoes()
    {
        ManualResetEvent fim = new ManualResetEvent(false);
        _EventHandler_FimDownload aoTerminar = () => fim.Set();
        medidor.modbus.EventoFimDownload += aoTerminar;
        medidor.modbus.DownloadTodasMedicoes();
        // Gives the transfer 20 s to finish.
        bool terminou = fim.WaitOne(20000);
        medidor.modbus.EventoFimDownload -= aoTerminar;

        Assert.True(terminou);
        Dados dados = medidor.dados;
        // A download leaves the data marked unsaved.
        Assert.True(dados.dados_nao_salvos);
        Assert.Equal(2u, dados.Le_numero_pastas());
        // The PASTA prefix is dropped from folder names.
        Assert.Equal("LOTE 1", dados.LePasta(0).nome_pasta);
        Assert.Equal("LOTE 2", dados.LePasta(1).nome_pasta);
        Assert.Equal(2u, dados.LePasta(0).numero_medicoes);
        Assert.Equal(1u, dados.LePasta(1).numero_medicoes);

        Medicao_HFM primeira = dados.LeMedicao(0, 0);
        Assert.Equal("AMOSTRA 1", primeira.nome_medicao);
        Assert.Equal(234u, primeira.umidade);
        Assert.Equal(1u, primeira.especificacao_medicao);
        Assert.Equal("023° 30.5000' S", primeira.latitude);
        // Coordinate text is kept exactly as the meter sent it.
        Assert.Equal("046° 37.0000' W", primeira.longitude);

        Medicao_HFM segunda = dados.LeMedicao(0, 1);
        Assert.Equal(187u, segunda.umidade);
        Assert.Equal("001° 05.0250' N", segunda.latitude);
        Assert.Equal("010° 00.1234' E", segunda.longitude);

        Medicao_HFM media = dados.LeMedicao(1, 0);
        Assert.Equal("MEDIA", media.nome_medicao);
        Assert.Equal(210u, media.umidade);
        Assert.Equal(2u, media.especificacao_medicao);
    }

    [Fact]
    public void CancelarNaoGuardaNada()
    {
        ManualResetEvent cancelada = new ManualResetEvent(false);
        _EventHandler_Mensagem_transferencia_SWEmbarcadoDownload aoMudarMensagem = texto =>
        {
            // Cancels from inside the message handler once folder reading starts, then waits for
            // the cancel message.
            if (texto == "Lendo pastas...") medidor.modbus.OnEventoCancelDownload();
            if (texto == "Transferência cancelada") cancelada.Set();
        };
        medidor.modbus.EventoMensagem_transferencia_SWEmbarcadoDownload += aoMudarMensagem;
        medidor.modbus.DownloadTodasMedicoes();
        bool terminou = cancelada.WaitOne(20000);
        medidor.modbus.EventoMensagem_transferencia_SWEmbarcadoDownload -= aoMudarMensagem;

        Assert.True(terminou);
        // Nothing from the partial transfer is kept, and the state machine is back at 0.
        Assert.Equal(0u, medidor.dados.Le_numero_pastas());
        Assert.Equal(0, medidor.modbus.estado);
    }

    [Fact]
    public void RespostaDeExcecaoTerminaEmErroComOCodigo()
    {
        // Uma pasta cujo endereço de medições está no fim da memória: a leitura de 16
        // registradores passa do fim e o medidor responde com a exceção 02.
        ManualResetEvent erro = new ManualResetEvent(false);
        _EventHandler_ErroTransferencia aoFalhar = () => erro.Set();
        medidor.modbus.EventoErroTransferencia += aoFalhar;
        // Sets the fields the state machine reads for a single measurement and writes its address
        // 0x1FFF0 into the static array. It then calls the timeout handler with estado_anterior 6
        // to run that read step without a full download.
        medidor.modbus.download_cancelado = false;
        medidor.modbus.numero_total_medicoes = 1;
        medidor.modbus.indice_medicao = 0;
        Modbus.endereco_medicoes_temp[0] = 0x1FFF0;
        medidor.modbus.estado_anterior = 6;
        medidor.modbus.OnTimeOutEvent(null, null);
        bool falhou = erro.WaitOne(20000);
        medidor.modbus.EventoErroTransferencia -= aoFalhar;

        Assert.True(falhou);
        // Exception code 02 is the Modbus illegal data address; the warning text carries it as
        // ERRO 002.
        Assert.StartsWith("ERRO 002", medidor.modbus.avisos_modbus);
        Assert.Equal(0, medidor.modbus.estado);
    }

    [Fact]
    public void ModbusLiberadoNaoRodaMaisComOsTimers()
    {
        // Os timers são estáticos: um Modbus liberado não pode mais rodar quando eles disparam.
        Modbus liberado = new Modbus();
        liberado.InicializacaoModbus(medidor.serial, new Dados());
        // Disposed before any tick; the nonzero estado and the empty warnings reveal whether a
        // timer step ran.
        liberado.Dispose();
        liberado.estado = 13;
        // Fires the shared static timer every 10 ms for half a second.
        Modbus.TimerEspera.Interval = 10;
        Modbus.TimerEspera.Enabled = true;
        Thread.Sleep(500);

        // Neither field changed, so no step ran on the disposed instance.
        Assert.Equal("", liberado.avisos_modbus);
        Assert.Equal(13, liberado.estado);
    }
}
