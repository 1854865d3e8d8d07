using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GALROVEX;
using Xunit;

// Os controles do Windows Forms e os timers estáticos não se dão bem com testes em paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Serial, Modbus, Dados e Atualizacao_SW_Emb criados uma só vez e ligados como a janela
/// principal os liga (os timers de Modbus e Atualizacao_SW_Emb são estáticos), mais o simulador
/// do medidor (stubs/) num par de pseudo-terminais do socat.
/// </summary>
public class Medidor : IDisposable
{
    public const string porta = "/tmp/ttyHFM_teste";
    const string porta_simulador = "/tmp/ttyHFM_teste_sim";

    public Serial serial = new Serial();
    public Modbus modbus = new Modbus();
    public Dados dados = new Dados();
    public Atualizacao_SW_Emb atualizacao = new Atualizacao_SW_Emb();
    Process socat, simulador;

    public Medidor()
    {
        modbus.InicializacaoModbus(serial, dados);
        atualizacao.InicializacaoSWEmbarcado(serial, modbus);
        serial.endereco_dispositivo_modbus = 1;
        serial.nome_porta = porta;
        serial.Evento += atualizacao.OnEventoRecepcaoComandoBootloader;
        serial.EventoModbus += modbus.OnEventoRecepcaoComandoModbus;
        modbus.EventoRodaMaquinaEstadosAtualizacaoSwEmb += atualizacao.OnEventoRodaMaquinaEstadosAtualizacaoSwEmb;
        modbus.EventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader += atualizacao.OnEventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader;
    }

    public static string Raiz
    {
        get
        {
            string pasta = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(pasta, "stubs")))
                pasta = Path.GetDirectoryName(pasta.TrimEnd('/'));
            return pasta;
        }
    }

    public static string Temporario(string nome)
    {
        return Path.Combine(Path.GetTempPath(), "hfm_teste_" + nome);
    }

    /// <summary>Novo par de pseudo-terminais e novo simulador com as opções dadas.</summary>
    public void IniciaSimulador(string opcoes)
    {
        Para();
        serial.Fechar();
        socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + porta + " pty,raw,echo=0,link=" + porta_simulador) { UseShellExecute = false });
        for (int i = 0; i < 100 && !(File.Exists(porta) && File.Exists(porta_simulador)); i++)
            Thread.Sleep(50);
        string exe = Path.Combine(Raiz, "stubs", "SimuladorHFM", "bin", "Debug", "net48", "SimuladorHFM.exe");
        // O simulador escreve uma linha quando abre a porta; as seguintes são só descartadas.
        ManualResetEvent pronto = new ManualResetEvent(false);
        simulador = new Process { StartInfo = new ProcessStartInfo("mono", exe + " " + porta_simulador + " " + opcoes) { UseShellExecute = false, RedirectStandardOutput = true } };
        simulador.OutputDataReceived += (origem, linha) => pronto.Set();
        simulador.Start();
        simulador.BeginOutputReadLine();
        pronto.WaitOne(10000);
    }

    public void Para()
    {
        foreach (Process processo in new[] { simulador, socat })
        {
            if (processo != null && !processo.HasExited)
            {
                processo.Kill();
                processo.WaitForExit();
            }
        }
    }

    public void Dispose()
    {
        serial.Fechar();
        Para();
    }
}

[CollectionDefinition("Medidor")]
public class ColecaoMedidor : ICollectionFixture<Medidor> { }
