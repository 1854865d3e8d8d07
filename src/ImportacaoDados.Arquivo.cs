using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public partial class ImportacaoDados
{
	/// <summary>
	/// Lê um arquivo FHF para dados1. As pastas só entram em dados1 depois que o arquivo todo foi
	/// lido; um arquivo que não é FHF, truncado ou com tamanhos absurdos deixa dados1 vazio e
	/// retorna false.
	/// </summary>
	public bool AbreArquivoFHF(string arquivo)
	{
		dados1.ApagaTodasPastas();
		List<Pasta> pastas = new List<Pasta>();
		try
		{
			using (BinaryReader leitor = new BinaryReader(File.OpenRead(arquivo)))
			{
				// uint32 gravados em big-endian; ReadUInt32 lê little-endian
				uint LeUInt()
				{
					return UnsignedIntLEtoBE(leitor.ReadUInt32());
				}
				// tamanho ou quantidade maior que o que resta do arquivo é inválido
				uint LeTamanho()
				{
					uint n = LeUInt();
					if (n > leitor.BaseStream.Length - leitor.BaseStream.Position)
						throw new InvalidDataException();
					return n;
				}
				string LeTexto()
				{
					return Encoding.UTF8.GetString(leitor.ReadBytes((int)LeTamanho()));
				}

				byte[] cabecalho = leitor.ReadBytes(4);
				if (cabecalho.Length != 4 || cabecalho[0] != 'F' || cabecalho[1] != 'H' || cabecalho[2] != 'F' || cabecalho[3] != 1)
					throw new InvalidDataException();
				uint numero_pastas = LeTamanho();
				for (uint p = 0; p < numero_pastas; p++)
				{
					pasta1 = new Pasta();
					pasta1.nome_pasta = LeTexto();
					pasta1.numero_medicoes = LeTamanho();
					pasta1.medicao_HFM = new Medicao_HFM[pasta1.numero_medicoes];
					for (uint m = 0; m < pasta1.numero_medicoes; m++)
					{
						Medicao_HFM medicao = new Medicao_HFM();
						medicao.nome_medicao = LeTexto();
						medicao.umidade = LeUInt();
						medicao.especificacao_medicao = LeUInt();
						medicao.latitude = LeTexto();
						medicao.longitude = LeTexto();
						medicao.comentario = LeTexto();
						pasta1.medicao_HFM[m] = medicao;
					}
					pastas.Add(pasta1);
				}
			}
		}
		catch (Exception)
		{
			// dados1 já foi apagado acima e nada foi adicionado
			return false;
		}

		foreach (Pasta pasta in pastas)
			dados1.AdicionaPasta(pasta);
		dados1.dados_nao_salvos = false;
		DisparaEventoAtualizaTreeView();
		DisparaEventoAtualizaNomeArquivo(arquivo);
		DisparaEventoAtualizaBarraStatus_arquivoFHF();
		return true;
	}
}
