using System.Drawing;
using System.Windows.Forms;
using Xunit;

public class GraficoTests
{
    /// <summary>
    /// Grafico ligado como na janela principal: panel1 dentro do Panel2 de splitContainer2 e os
    /// campos da pasta preenchidos ao selecionar a medição indice da pasta 0 de dados.
    /// </summary>
    public static Grafico GraficoDaPasta(Dados dados, uint indice)
    {
        Grafico grafico = new Grafico();
        SplitContainer splitContainer2 = new SplitContainer { Size = new Size(1300, 400), SplitterDistance = 100 };
        grafico.panel1 = new Panel();
        splitContainer2.Panel2.Controls.Add(grafico.panel1);
        grafico.splitContainer2 = splitContainer2;
        grafico.EventoAtualizaWidthSplit2Panel2 += () => grafico.largura_Panel2 = splitContainer2.Panel2.Width;

        Pasta pasta = dados.LePasta(0);
        grafico.dados1 = dados;
        grafico.indice_pasta_temp = 0;
        grafico.medicao_HFM_1 = pasta.medicao_HFM[indice];
        grafico.numero_medicoes_pasta_selecionada = pasta.numero_medicoes;
        grafico.indice_medicao_selecionada = indice;
        grafico.valor_medicoes_pasta = new uint[pasta.numero_medicoes];
        grafico.string_nome_todas_medicoes_pasta = new string[pasta.numero_medicoes];
        grafico.menor_valor_pasta = float.MaxValue;
        for (int i = 0; i < pasta.numero_medicoes; i++)
        {
            grafico.valor_medicoes_pasta[i] = pasta.medicao_HFM[i].umidade;
            grafico.string_nome_todas_medicoes_pasta[i] = pasta.medicao_HFM[i].nome_medicao;
            grafico.maior_valor_pasta = System.Math.Max(grafico.maior_valor_pasta, pasta.medicao_HFM[i].umidade);
            grafico.menor_valor_pasta = System.Math.Min(grafico.menor_valor_pasta, pasta.medicao_HFM[i].umidade);
        }
        grafico.subtitulo_principal_temp = pasta.nome_pasta;
        grafico.medicao_selecionada = true;
        return grafico;
    }

    public static Dados DadosComUmaPasta(params uint[] umidades)
    {
        Pasta pasta = new Pasta { nome_pasta = "PASTA", numero_medicoes = (uint)umidades.Length, medicao_HFM = new Medicao_HFM[umidades.Length] };
        for (int i = 0; i < umidades.Length; i++)
            pasta.medicao_HFM[i] = new Medicao_HFM { nome_medicao = "M" + i, umidade = umidades[i], especificacao_medicao = 1 };
        Dados dados = new Dados();
        dados.AdicionaPasta(pasta);
        return dados;
    }

    public static Bitmap DesenhaEmTela(Grafico grafico)
    {
        Bitmap imagem = new Bitmap(1400, 600);
        using (Graphics g = Graphics.FromImage(imagem))
        {
            grafico.grafico1 = g;
            grafico.DesenhaMedicao_tela();
        }
        return imagem;
    }

    static bool Azul(Bitmap imagem, int x, int y)
    {
        return imagem.GetPixel(x, y).ToArgb() == Color.Blue.ToArgb();
    }

    [Fact]
    public void BarraSelecionadaTemAlturaECorNoLugar()
    {
        // Pasta com 100, 500 e 300: com zoom a escala vai de 100 a 500, então a barra de 500 ocupa
        // os 80% da altura (0.1h a 0.9h, h = 470).
        Grafico grafico = GraficoDaPasta(DadosComUmaPasta(100, 500, 300), 1);
        Bitmap imagem = DesenhaEmTela(grafico);
        // várias barras: a segunda começa em 87 + 40
        Assert.True(Azul(imagem, 140, 50));
        Assert.True(Azul(imagem, 140, 420));
        Assert.False(Azul(imagem, 140, 44));
        Assert.Equal(Color.FromArgb(224, 224, 224).ToArgb(), imagem.GetPixel(122, 100).ToArgb());

        // uma barra no meio do painel, sem zoom: 500 na escala de 1000 dá 0.8 * 470 / 2 = 188 pixels, acima de 423
        grafico.mostrar_varias_barras = false;
        grafico.mostrar_medicao_zoom = false;
        imagem = DesenhaEmTela(grafico);
        int meio = grafico.panel1.Width / 2;
        Assert.True(Azul(imagem, meio, 240));
        Assert.True(Azul(imagem, meio, 420));
        Assert.False(Azul(imagem, meio, 230));
    }

    [Fact]
    public void ImpressaoMostra23BarrasEmVoltaDaSelecionada()
    {
        uint[] umidades = new uint[40];
        for (uint i = 0; i < 40; i++)
            umidades[i] = 100 + 10 * i;
        Grafico grafico = GraficoDaPasta(DadosComUmaPasta(umidades), 20);
        grafico.mostrar_medicao_zoom = false;
        grafico.formato_pagina_impressao = true;
        Bitmap imagem = new Bitmap(1077, 450);
        using (Graphics g = Graphics.FromImage(imagem))
        {
            grafico.grafico1 = g;
            grafico.DesenhaMedicao_impressao();
        }

        // de 9 a 31: a primeira barra (em 79) é a medição 9, 190 → 68.4 pixels acima de 405
        Assert.Equal(9, grafico.med_inicial_grafico);
        Assert.True(Azul(imagem, 91, 340));
        Assert.False(Azul(imagem, 91, 333));
        // a 23ª barra é a medição 31, 410 → 147.6 pixels
        Assert.True(Azul(imagem, 79 + 40 * 22 + 12, 262));
        Assert.False(Azul(imagem, 79 + 40 * 22 + 12, 253));
        // não há 24ª barra
        Assert.False(Azul(imagem, 79 + 40 * 23 + 12, 380));
    }
}
