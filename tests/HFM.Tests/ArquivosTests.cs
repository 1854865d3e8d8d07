/*
 * Exercises saving and reopening the FHF data file, the CSV and TXT exports and the chart image
 * export. Everything goes through ExportacaoDados and ImportacaoDados, with each file dialog
 * replaced by an event handler that sets the target path. DuasPastas builds the sample data and
 * Exportacao wires an exporter to it. Each test then supplies a save or open path and checks the
 * written file or the reloaded Dados. A dialog handler that leaves the path unset stands for a
 * cancelled dialog.
 */
using System.Drawing;
using System.IO;
using Xunit;

public class ArquivosTests
{
    /// <summary>
    /// Two folders holding three measurements. P1 has every field set, including a comment. MEDIA
    /// uses especificacao_medicao 2 with zero coordinates. P9 lies north and east, so the CSV and
    /// TXT tests cover both hemispheres and a measurement without a comment.
    /// </summary>
    static Dados DuasPastas()
    {
        Dados dados = new Dados();
        dados.AdicionaPasta(new Pasta
        {
            nome_pasta = "TALHÃO 1",
            numero_medicoes = 2,
            medicao_HFM = new[]
            {
                new Medicao_HFM { nome_medicao = "P1", umidade = 234, especificacao_medicao = 1, latitude = "023° 30.0000' S", longitude = "046° 30.0000' W", comentario = "solo úmido" },
                new Medicao_HFM { nome_medicao = "MEDIA", umidade = 200, especificacao_medicao = 2, latitude = "000° 00.0000' S", longitude = "000° 00.0000' W" },
            }
        });
        dados.AdicionaPasta(new Pasta
        {
            nome_pasta = "TALHÃO 2",
            numero_medicoes = 1,
            medicao_HFM = new[] { new Medicao_HFM { nome_medicao = "P9", umidade = 150, especificacao_medicao = 1, latitude = "001° 00.5000' N", longitude = "010° 00.0000' E" } }
        });
        // Marked unsaved so the save test can see SalvaArquivosFHF clear the flag.
        dados.dados_nao_salvos = true;
        return dados;
    }

    static ExportacaoDados Exportacao(Dados dados)
    {
        ExportacaoDados exportacao = new ExportacaoDados();
        // Binds the exporter's file interface to dados; the saves and exports below read the
        // folders through it, so this must run before them.
        exportacao.interfaceArquivosExp.InicializacaoInterfaceArquivosExp(dados);
        return exportacao;
    }

    [Fact]
    public void SalvaEAbreArquivoFHF()
    {
        Dados dados = DuasPastas();
        ExportacaoDados exportacao = Exportacao(dados);
        string arquivo = Medidor.Temporario("dados.fhf");
        // Stands in for the save dialog: the path set here is where the save writes.
        exportacao.EventoSaveDialogFHF += () => exportacao.arquivo = arquivo;
        Assert.True(exportacao.SalvaArquivosFHF(false));
        Assert.False(dados.dados_nao_salvos);

        Dados abertos = new Dados();
        ImportacaoDados importacao = new ImportacaoDados();
        // Loading into a new Dados means every folder compared below came from the file.
        importacao.InicializacaoImportaçãoDados(abertos);
        importacao.EventoOpenDialogFHF_Abrir += () => importacao.arquivo = arquivo;
        string nome = null;
        importacao.EventoAtualizaNomeArquivo += texto => nome = texto;
        importacao.ImportaArquivosFHF();

        // The name event reports the full path of the opened file.
        Assert.Equal(arquivo, nome);
        Assert.Equal(2u, abertos.Le_numero_pastas());
        for (uint p = 0; p < 2; p++)
        {
            Assert.Equal(dados.LePasta(p).nome_pasta, abertos.LePasta(p).nome_pasta);
            Assert.Equal(dados.LePasta(p).numero_medicoes, abertos.LePasta(p).numero_medicoes);
            for (uint m = 0; m < dados.LePasta(p).numero_medicoes; m++)
            {
                Medicao_HFM a = dados.LeMedicao(p, m), b = abertos.LeMedicao(p, m);
                // Each field, the comment included, must survive the round trip unchanged; the two
                // arrays are compared element by element.
                Assert.Equal(new object[] { a.nome_medicao, a.umidade, a.especificacao_medicao, a.latitude, a.longitude, a.comentario },
                             new object[] { b.nome_medicao, b.umidade, b.especificacao_medicao, b.latitude, b.longitude, b.comentario });
            }
        }
    }

    [Fact]
    public void SalvarDepoisDeSalvarComoCanceladoGravaNoMesmoArquivo()
    {
        ExportacaoDados exportacao = Exportacao(DuasPastas());
        string arquivo = Medidor.Temporario("salvar.fhf");
        string escolhido = arquivo;
        exportacao.EventoSaveDialogFHF += () => { if (escolhido != null) exportacao.arquivo = escolhido; };
        // The first save goes through the dialog handler and stores the path.
        Assert.True(exportacao.SalvaArquivosFHF(false));
        escolhido = null;
        // With escolhido null the handler leaves arquivo untouched, which the exporter treats as a
        // cancelled dialog, so it returns false.
        Assert.False(exportacao.SalvaArquivosFHF(false));
        File.Delete(arquivo);

        // The file was deleted first, so its existence proves this save wrote it again at the path
        // from the first save; the cancelled dialog did not clear the stored path.
        Assert.True(exportacao.SalvaArquivosFHF(true));
        Assert.True(File.Exists(arquivo));
    }

    [Fact]
    public void ArquivoFHFCortadoNaoAbre()
    {
        Dados dados = DuasPastas();
        string arquivo = Medidor.Temporario("inteiro.fhf");
        // Writes the FHF file directly, without the dialog event, to get a complete file to cut.
        Exportacao(dados).interfaceArquivosExp.EscreveArquivoFHF(arquivo, false);
        byte[] bytes = File.ReadAllBytes(arquivo);
        string cortado = Medidor.Temporario("cortado.fhf");
        // Dropping the last 5 bytes leaves a file shorter than its content requires.
        System.Array.Resize(ref bytes, bytes.Length - 5);
        File.WriteAllBytes(cortado, bytes);

        ImportacaoDados importacao = new ImportacaoDados();
        // The import targets the same Dados, which still holds the two folders.
        importacao.InicializacaoImportaçãoDados(dados);
        bool arvore_atualizada = false;
        importacao.EventoAtualizaTreeView += () => arvore_atualizada = true;

        // A truncated file must fail without refreshing the tree, and the next assertion shows the
        // two folders are gone rather than kept.
        Assert.False(importacao.AbreArquivoFHF(cortado));
        Assert.False(arvore_atualizada);
        Assert.Equal(0u, dados.Le_numero_pastas());
    }

    [Fact]
    public void ExportaCSVComUTM()
    {
        ExportacaoDados exportacao = Exportacao(DuasPastas());
        string arquivo = Medidor.Temporario("dados.csv");
        exportacao.EventoSaveDialogCSV += () => exportacao.arquivo_csv = arquivo;
        exportacao.ExportaArquivosCSV();

        string[] linhas = File.ReadAllLines(arquivo);
        // A header line plus one line per measurement, three here, gives four lines.
        Assert.Equal(4, linhas.Length);
        string[] ponto = linhas[1].Split(';');
        // umidade 234 is written in tenths as 23.4. At 46.5° W, floor((-46.5 + 180) / 6) + 1 = 23
        // gives UTM zone 23, and the latitude is southern.
        Assert.Equal(new[] { "TALHÃO 1", "P1", "23.4", "1", "023° 30.0000' S", "046° 30.0000' W", "23", "S" }, new[] { ponto[0], ponto[1], ponto[2], ponto[3], ponto[4], ponto[5], ponto[6], ponto[7] });
        // Easting must be within 1 m of 346837.72; lying west of the zone's 45° W central meridian
        // puts it below 500000.
        Assert.InRange(double.Parse(ponto[8], System.Globalization.CultureInfo.InvariantCulture), 346836.72, 346838.72);
        // Northing must be within 1 m of 7400329.05, a value that includes the 10000000 m offset
        // applied south of the equator.
        Assert.InRange(double.Parse(ponto[9], System.Globalization.CultureInfo.InvariantCulture), 7400328.05, 7400330.05);

        // a média não tem posição: coordenadas zero, hemisfério norte e northing 0
        string[] media = linhas[2].Split(';');
        // umidade 200 still prints its zero tenth as 20.0; the zero latitude gets hemisphere N,
        // and the northing is written with two decimals.
        Assert.Equal(new[] { "MEDIA", "20.0", "2", "N", "0.00" }, new[] { media[1], media[2], media[3], media[7], media[9] });
        // P9 at 1° N is also northern.
        Assert.Equal("N", linhas[3].Split(';')[7]);
    }

    [Fact]
    public void ExportaComentariosTXT()
    {
        ExportacaoDados exportacao = Exportacao(DuasPastas());
        string arquivo = Medidor.Temporario("comentarios.txt");
        exportacao.EventoSaveDialogTXT += () => exportacao.arquivo_txt = arquivo;
        exportacao.ExportaComentariosTXT();

        // One header line per folder, even for TALHÃO 2, which has no comments. A line is written
        // only for a measurement with a comment, so MEDIA and P9 add nothing.
        Assert.Equal(new[] { "Pasta: TALHÃO 1", "P1: solo úmido", "Pasta: TALHÃO 2" }, File.ReadAllLines(arquivo));
    }

    [Fact]
    public void ExportaGraficoComoImagem()
    {
        // Three measurements of 100, 500 and 300, with the 500 one selected and shown as a single
        // bar.
        Grafico grafico = GraficoTests.GraficoDaPasta(GraficoTests.DadosComUmaPasta(100, 500, 300), 1);
        grafico.mostrar_varias_barras = false;
        // Draws once on an off-screen bitmap, then hands the same Grafico to the exporter through
        // grafico1.
        GraficoTests.DesenhaEmTela(grafico);
        ExportacaoDados exportacao = Exportacao(grafico.dados1);
        exportacao.grafico1 = grafico;
        string arquivo = Medidor.Temporario("grafico.png");
        exportacao.EventoSaveDialogGrafico += () => exportacao.arquivo_graf = arquivo;
        exportacao.ExportaGrafico();

        using (Bitmap imagem = new Bitmap(arquivo))
        {
            // With zoom, the 500 bar spans 0.1h to 0.9h with h = 470, so its top is at 47: y 100
            // is inside the bar and y 44 is background above it.
            Assert.Equal(grafico.cor_objetos.ToArgb(), imagem.GetPixel(grafico.panel1.Width / 2, 100).ToArgb());
            Assert.Equal(grafico.cor_fundo.ToArgb(), imagem.GetPixel(grafico.panel1.Width / 2, 44).ToArgb());
        }
    }

    [Fact]
    public void ExportacaoCanceladaNaoGravaArquivo()
    {
        ExportacaoDados exportacao = Exportacao(DuasPastas());
        string status = null;
        exportacao.EventoSaveDialogCSV += () => { };
        exportacao.EventoAtualizaTextoBarraStatusExportação += texto => status = texto;
        // Lists the temp folder's CSV files before and after, so any new file would change the
        // joined string.
        string antes = string.Join(",", Directory.GetFiles(Path.GetTempPath(), "*.csv"));
        exportacao.ExportaArquivosCSV();

        // The handler sets no arquivo_csv, so the export takes the cancel path and reports it in
        // the status bar.
        Assert.Equal("Exportação de dados cancelada", status);
        Assert.Equal(antes, string.Join(",", Directory.GetFiles(Path.GetTempPath(), "*.csv")));
    }
}
