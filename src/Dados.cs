using System;
using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>
/// Uma medição do equipamento. umidade em décimos de % (234 = 23.4 %); especificacao_medicao 1 =
/// medição pontual, 2 = média (sem posição).
/// </summary>
public class Medicao_HFM
{
    public string nome_medicao = "";
    public uint umidade;
    public uint especificacao_medicao;
    public string latitude = "";
    public string longitude = "";
    public string comentario = "";
}

public class Pasta
{
    public string nome_pasta = "";
    public uint numero_medicoes;
    public Medicao_HFM[] medicao_HFM = new Medicao_HFM[0];
}

public class CoordenadasUTM
{
    public double Easting;
    public double Northing;
    public int zona_UTM;
    public uint hemisferio; // 1 norte, 0 sul
}

/// <summary>
/// Dados do equipamento (identificação) e pastas de medições transferidas ou abertas.
/// </summary>
public class Dados
{
    public bool dados_nao_salvos;

    //identificacao do equipamento
    public uint tipo_equipamento;       // 3 = esta família
    public uint modelo_equipamento;     // 1 = HFM2010, 2 = HFM2030
    public uint versao_bootloader;      // centésimos: 207 = 2.07
    public uint versao_sw_embarcado;    // centésimos
    public uint numero_serie;

    private List<Pasta> pastas = new List<Pasta>();

    public void ApagaTodasPastas()
    {
        pastas.Clear();
    }

    public uint Le_numero_pastas()
    {
        return (uint)pastas.Count;
    }

    public void AdicionaPasta(Pasta pasta)
    {
        pastas.Add(pasta);
    }

    public Pasta LePasta(uint indice_pasta)
    {
        return pastas[(int)indice_pasta];
    }

    public Medicao_HFM LeMedicao(uint indice_pasta, uint indice_medicao)
    {
        return pastas[(int)indice_pasta].medicao_HFM[indice_medicao];
    }

    /// <summary>
    /// Verdadeiro quando não há nada por salvar; senão pergunta ao usuário se descarta os dados.
    /// </summary>
    public bool Verifica_Se_Dados_salvos()
    {
        if (!dados_nao_salvos)
        {
            return true;
        }
        DialogResult resposta = MessageBox.Show("Existem dados não salvos. Deseja descartá-los?", "Aviso", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        return resposta == DialogResult.Yes;
    }
}
