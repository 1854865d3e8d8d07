/*
 * Draws a bar chart of measurement values onto a Graphics surface for three targets: the scrolling
 * screen panel, a fixed-size print page and an image file. DesenhaMedicao_tela,
 * DesenhaMedicao_impressao and ExportaGrafico each size the drawing area and choose the window of
 * bars. They then call shared helpers in order: bars, axes, the static left margin, axis titles,
 * title and Y-axis numbers. The helpers share public fields: grafico1 as the target, the scale
 * from Calcula_fundo_escala or fixed values, the bar window, and the scratch x, y, width and
 * height, which each helper overwrites. The flags impressao_selecionada and exportacao_selecionada
 * switch the helpers from scroll-offset positions to fixed page positions, and two events let the
 * owning form react to scroll and width changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public class Grafico : IDisposable
{
	/// <summary>
	/// Single measurement drawn when mostrar_varias_barras is false; Desenha_barras_grafico reads
	/// its nome_medicao, umidade and especificacao_medicao.
	/// </summary>
	public Medicao_HFM medicao_HFM_1;
	/// <summary>
	/// In multi-bar mode each bar's colour comes from LeMedicao(indice_pasta_temp, index) on this
	/// object.
	/// </summary>
	public Dados dados1;
	/// <summary>
	/// Target of every helper; ExportaGrafico swaps in a bitmap surface and restores this field in
	/// its finally block, so helpers must always draw through it.
	/// </summary>
	public Graphics grafico1;
	public Panel panel1;
	public SplitContainer splitContainer2;
	public SolidBrush Brush;
	/// <summary>
	/// med_inicial_grafico is the index of the first bar drawn; posicao_scrollbar is the horizontal
	/// scroll offset in pixels, added to the x of static elements so they stay in view while the
	/// panel scrolls.
	/// </summary>
	public int med_inicial_grafico, posicao_scrollbar;
	/// <summary>
	/// Once a window is computed, this is the exclusive end index of the bar loop, not a count:
	/// bars med_inicial_grafico through num_med_a_mostrar - 1 are drawn.
	/// </summary>
	public double num_med_a_mostrar;
	public string[] string_nome_todas_medicoes_pasta;
	/// <summary>
	/// Indexed by measurement number, in step with string_nome_todas_medicoes_pasta; both must hold
	/// at least num_med_a_mostrar entries.
	/// </summary>
	public uint[] valor_medicoes_pasta;
	/// <summary>
	/// Visible width of the scrolling panel, used for the bar counts, the scroll scaling and
	/// centring the titles.
	/// </summary>
	public int largura_Panel2;
	public uint indice_medicao_selecionada, numero_medicoes_pasta_selecionada, altura_minima_grafico, largura_minima_grafico;
	/// <summary>
	/// Running x of the next bar, bar width and gap after each bar; with the defaults 25 + 15 each
	/// bar slot is 40 px, the divisor in the bar-count formulas.
	/// </summary>
	public uint inicio_varias_barras, largura_varias_barras, largura_espaco_varias_barras, largura_minima_grafico_varias_barras;
	public int fundo_escala;
	/// <summary>
	/// The smallest and largest folder values drive the zoomed scale; media_pasta_selecionada_temp
	/// is drawn as the horizontal mean line.
	/// </summary>
	public float maior_valor_pasta, menor_valor_pasta, media_pasta_selecionada_temp;
	/// <summary>
	/// Scratch coordinates shared by all helpers; each helper overwrites them, so their values
	/// after a call mean nothing to the caller.
	/// </summary>
	public float x, y, height, width, width_impressao, height_impressao, valor_media;
	/// <summary>
	/// valor_inicio_escala and valor_final_escala are raw values at the bottom and top of the
	/// zoomed plot, numero_linhas_escala is the number of grid intervals and incremento_escala is
	/// the label step in displayed units (raw / 10).
	/// </summary>
	public double altura_barra, largura_barra, inicio_barra, inicio_barra_meio, numero_linhas_escala, incremento_escala, valor_inicio_escala, valor_final_escala;
	public float offset_altura_numeros_linhas_media, offset_altura_numeros_linhas_referencia;
	/// <summary>
	/// impressao_selecionada and exportacao_selecionada are only true during a print or export draw
	/// and make the helpers ignore posicao_scrollbar.
	/// </summary>
	public bool titulo_padrao, subtitulo_padrao, medicao_selecionada, impressao_selecionada, exportacao_selecionada, formato_pagina_impressao, mostrar_media_pasta, mostrar_varias_barras, mostrar_medicao_zoom;
	public string titulo_principal, subtitulo_principal, subtitulo_principal_temp;
	public string string_valor_media;
	public string string_nome_medicao_pasta;
	public Color cor_objetos, cor_fundo, cor_eixos, cor_media;
	/// <summary>
	/// Pixels per measurement across the scrollable width, (32768 - largura_Panel2) / count; with
	/// Panel2 1000 px and 1000 measurements it is 31.768.
	/// </summary>
	public double med_por_pixels;
	public int indice_pasta_temp;




	//Cria o evento para avisar a form principal para atualizar o valor do scrollbar
	public event _EventHandler_EventoAtualizaValorScrollBar EventoAtualizaValorScrollBar;
	//Cria o evento para avisar a form principal para atualizar o valor do width do splitcontainer2Panel2
	public event _EventHandler_EventoAtualizaWidthSplit2Panel2 EventoAtualizaWidthSplit2Panel2;

	//Construtor
	public Grafico()
	{
		//Inicializações
		//Cores default
		cor_fundo = Color.White;
		cor_objetos = Color.Blue;
		cor_eixos = Color.Black;
		cor_media = Color.Green;
		//Defines iniciais
		largura_varias_barras = 25;
		// Together with the 25 px bar width above, each bar slot is 40 px.
		largura_espaco_varias_barras = 15;
		titulo_principal = "";
		subtitulo_principal = "";
		altura_minima_grafico = 0;
		largura_minima_grafico = 0;
		medicao_selecionada = false;
		// By default the chart starts in multi-bar, zoomed mode with default title and subtitle.
		mostrar_varias_barras = true;
		mostrar_medicao_zoom = true;
		titulo_padrao = true;
		subtitulo_padrao = true;
		impressao_selecionada = false;
		exportacao_selecionada = false;
		//ScrollBar
		med_inicial_grafico = 0;
		posicao_scrollbar = 0;
	}

	//Metodo de dispose
	private void LiberaRecursos()
	{ }

	//Dispose
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			LiberaRecursos();
		}
	}

	//Dispose
	public void Dispose()
	{
		// Runs the disposing path, then suppresses finalization; this method does not dispose the
		// panels, brushes or Graphics held in fields.
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	//Desenha a medicao em tela
	public void DesenhaMedicao_tela()
	{
        // Fill background
        SolidBrush fundo = new SolidBrush(cor_fundo);
        float largura_grafico, altura_grafico;
        // The background fill below starts at the panel's top-left corner.
        x = 0;
        y = 0;
        // Subscribers are notified before the Panel2 sizes below are read.
        DisparaEventoAtualizaWidthSplit2Panel2();
        //Calcula size do panel1 em relacao ao panel2 e os dados a mostrar da medicao
        if (splitContainer2.Panel2.Width > 500)
        {
            // The minimum width follows the visible Panel2 width but is never below 500 px.
            largura_minima_grafico = (uint)splitContainer2.Panel2.Width;
        }
        else
        {
            largura_minima_grafico = 500;
        }
        // 35 px of Panel2 height is left free; for example, Panel2 600 px high gives 565, while
        // 500 px high falls to the 470 px floor.
        if (splitContainer2.Panel2.Height > 470 + 35)
        {
            altura_minima_grafico = (uint)(splitContainer2.Panel2.Height - 35);
        }
        else
        {
            altura_minima_grafico = 470;
        }
		panel1.MinimumSize = new Size((int)largura_minima_grafico, (int)altura_minima_grafico);
		if (!mostrar_varias_barras)
		{
			// Single-bar mode always uses an 814 px wide panel.
			panel1.Size = new Size(814, (int)altura_minima_grafico);
		}
		else if (mostrar_varias_barras == true)
		{
			// From 814 measurements on, the panel width comes from a scaled scroll range instead
			// of one 40 px slot per bar.
			if (numero_medicoes_pasta_selecionada >= 814)
			{
				// Integer division; with largura_Panel2 1000 this is 843 / 40 + 2 = 23 bars drawn
				// at full slot width.
				num_med_a_mostrar = (largura_Panel2 - 157) / 40 + 2;
				//Tamanho da pasta/grafico em pixels
				med_por_pixels = (double)(32768 - largura_Panel2) / (double)numero_medicoes_pasta_selecionada;
				// Example with Panel2 1000 and 1000 measurements: 31.768 * 977 + 23 * 40 + 15 +
				// 142 ≈ 32114 px.
				largura_minima_grafico_varias_barras = (uint)(med_por_pixels * (numero_medicoes_pasta_selecionada - num_med_a_mostrar) + num_med_a_mostrar * (largura_varias_barras + largura_espaco_varias_barras) + largura_espaco_varias_barras + 2 * 70 + 2);
				panel1.Size = new Size((int)largura_minima_grafico_varias_barras, (int)altura_minima_grafico);
			}
			else
			{
				num_med_a_mostrar = numero_medicoes_pasta_selecionada;
				// One 40 px slot per bar plus a 15 px gap and two 70 px margins; 10 measurements
				// give 555 px.
				largura_minima_grafico_varias_barras = numero_medicoes_pasta_selecionada * (largura_varias_barras + largura_espaco_varias_barras) + largura_espaco_varias_barras + 2 * 70;
				panel1.Size = new Size((int)largura_minima_grafico_varias_barras, (int)altura_minima_grafico);
			}
		}
		largura_grafico = panel1.Size.Width;
		altura_grafico = panel1.Size.Height;
		// The background is painted over the whole panel even when no measurement is selected.
		grafico1.FillRectangle(fundo, x, y, largura_grafico, altura_grafico);
		fundo.Dispose();
		if (medicao_selecionada)
		{
			DisparaEventoAtualizaWidthSplit2Panel2();
			panel1.Visible = true;
			//Calculo fundo e numero linhas do grafico
			if (mostrar_medicao_zoom == true)
			{
				// Zoomed scale: fits the axis to the folder's min and max values.
				Calcula_fundo_escala();
			}
			else
			{
                valor_inicio_escala = 0;
                // Unzoomed scale starts at 0 with steps of 20 display units: 5 lines label 0 to
                // 100 and 10 lines label 0 to 200, matching fundo_escala 1000 or 2000 divided by
                // 10.
                numero_linhas_escala = maior_valor_pasta > 1000 ? 10 : 5;
                incremento_escala = 20;
            }
            //Calcula 1ªbarra a mostrar em fncao da PosicaoScrollBar, Largura_Grafico e div por defeito do numero de medicoes na pasta
            if (mostrar_varias_barras == true)
			{
				if (numero_medicoes_pasta_selecionada >= 814)
				{
					if (posicao_scrollbar >= 0)
					{
						// Keeps the panel's scroll position in step with the stored offset before
						// the window is derived from it.
						splitContainer2.Panel2.HorizontalScroll.Value = posicao_scrollbar;
					}
					// The window is recomputed here with 87 instead of 157; with Panel2 1000 this
					// gives 913 / 40 + 2 = 24.
					num_med_a_mostrar = (largura_Panel2 - 87) / 40 + 2;
					//Tamanho da pasta/grafico em pixels
					med_por_pixels = (double)(32768 - largura_Panel2) / (double)numero_medicoes_pasta_selecionada;
					// Maps the pixel offset back to a measurement index; offset 3177 at 31.768 px
					// per measurement gives index 100, so bars 100 to 123 are drawn.
					med_inicial_grafico = (int)((double)posicao_scrollbar / med_por_pixels);
					if (med_inicial_grafico < 0)
					{
						med_inicial_grafico = 0;
					}
					else
					{
						num_med_a_mostrar = num_med_a_mostrar + med_inicial_grafico;
						// Caps the exclusive end at the measurement count so the loop never reads
						// past the arrays.
						if (num_med_a_mostrar > numero_medicoes_pasta_selecionada)
						{
							num_med_a_mostrar = numero_medicoes_pasta_selecionada;
						}
					}
				}
				else
				{
					// A smaller folder fits the panel, so all bars are drawn from index 0 and the
					// offset is reset when no horizontal scroll bar is shown.
					if (splitContainer2.Panel2.HorizontalScroll.Visible && posicao_scrollbar >= 0)
					{
						splitContainer2.Panel2.HorizontalScroll.Value = posicao_scrollbar;
					} else
						posicao_scrollbar = 0;

					num_med_a_mostrar = numero_medicoes_pasta_selecionada;
					med_inicial_grafico = 0;
				}
			}
			// Bars first, so the axes and grid lines are painted over them.
			Desenha_barras_grafico(largura_grafico, altura_grafico); //Desenha as barras do grafico
			Desenha_eixos(largura_grafico, altura_grafico); //Desenha os eixos
			// Statics must be painted after bars to display over full-size bars
			if (mostrar_varias_barras == true)
			{
				Desenha_estaticos(largura_grafico, altura_grafico);
			}
			Desenha_título_eixos(largura_grafico, altura_grafico); //Desenha os titulos dos eixos
			Desenha_titulo_subtitulo(largura_grafico, altura_grafico); //Desenha o título e subtitulo do grafico
			Desenha_numeros_eixo_Y(largura_grafico, altura_grafico); //Desenha os numeros do eixo Y
		}
		else
		{
			// Without a selected measurement only the background remains and the panel is hidden.
			panel1.Visible = false;
		}
	}

	/// <summary>
	/// Draws onto grafico1 at a fixed page size, in landscape (1077x450) or portrait (797x450); the
	/// window of bars is centred on the selected measurement and the title is not drawn.
	/// </summary>
	public void DesenhaMedicao_impressao()
	{
		SolidBrush fundo = new SolidBrush(cor_fundo);
		if (formato_pagina_impressao == true)
		{
			width_impressao = 1077;
			height_impressao = 450;
			// Landscape shows up to 23 bars: 11 before the selected one and 12 from it on; smaller
			// folders keep the window from the last screen draw.
			if ((int)numero_medicoes_pasta_selecionada > 23)
			{
				med_inicial_grafico = 0;
				num_med_a_mostrar = 0;
				if ((int)(indice_medicao_selecionada - 11) >= 0)
				{
					med_inicial_grafico = (int)(indice_medicao_selecionada - 11);
				}
				else
				{
					med_inicial_grafico = 0;
					// When the selection is near the start, the missing bars are added at the end;
					// count 50, selected 5: start 0, end 6 + 17 = 23.
					num_med_a_mostrar = num_med_a_mostrar + (int)((float)11 - (float)indice_medicao_selecionada);
				}
				if ((int)(indice_medicao_selecionada + 12) <= (int)numero_medicoes_pasta_selecionada)
				{
					num_med_a_mostrar = num_med_a_mostrar + (int)(indice_medicao_selecionada + 12);
				}
				else
				{
					num_med_a_mostrar = numero_medicoes_pasta_selecionada;
					// When the selection is near the end, the window is shifted back; count 50,
					// selected 45: start 34 - 7 = 27, end 50, still 23 bars.
					med_inicial_grafico = med_inicial_grafico - ((int)indice_medicao_selecionada + 12 - (int)numero_medicoes_pasta_selecionada);
				}
			}
		}
		else
		{
			width_impressao = 797;
			height_impressao = 450;
			// Portrait shows up to 16 bars: 7 before the selected one and 9 from it on, using the
			// same shifting rules.
			if ((int)numero_medicoes_pasta_selecionada > 16)
			{
				med_inicial_grafico = 0;
				num_med_a_mostrar = 0;
				if ((int)(indice_medicao_selecionada - 7) >= 0)
				{
					med_inicial_grafico = (int)(indice_medicao_selecionada - 7);
				}
				else
				{
					med_inicial_grafico = 0;
					num_med_a_mostrar = num_med_a_mostrar + (int)((float)7 - (float)indice_medicao_selecionada);
				}
				if ((int)(indice_medicao_selecionada + 9) <= (int)numero_medicoes_pasta_selecionada)
				{
					num_med_a_mostrar = num_med_a_mostrar + (int)(indice_medicao_selecionada + 9);
				}
				else
				{
					num_med_a_mostrar = numero_medicoes_pasta_selecionada;
					med_inicial_grafico = med_inicial_grafico - ((int)indice_medicao_selecionada + 9 - (int)numero_medicoes_pasta_selecionada);
				}
			}
		}
		if (medicao_selecionada)
		{
			// The flag is raised only while the helpers run, so they use fixed page x positions
			// instead of the scroll offset.
			impressao_selecionada = true;
			Desenha_barras_grafico(width_impressao, height_impressao); //Desenha as barras do grafico
			Desenha_eixos(width_impressao, height_impressao); //Desenha os eixos
			if (mostrar_varias_barras == true)
			{
				Desenha_estaticos(width_impressao, height_impressao);
			}
			Desenha_título_eixos(width_impressao, height_impressao); //Desenha os titulos dos eixos
			Desenha_numeros_eixo_Y(width_impressao, height_impressao); //Desenha os numeros do eixo Y
			impressao_selecionada = false;
		}
	}

	//Desenha as barras do grafico
	public void Desenha_barras_grafico(float width_final, float height_final)
	{
		double h;
		SolidBrush solidBrush1;
		uint num;
		System.Globalization.NumberFormatInfo numberFormatInfo1;
		double num1;
		StringFormat stringFormat1, stringFormat2;
		double num2, num3;
		Font font1, font2, font3;
		SolidBrush solidBrush2;
		string str;
		// The bottom of each bar is at 0.9 of the height and the plot spans 0.8 of it, leaving 10%
		// margins above and below.
		solidBrush1 = new SolidBrush(cor_fundo);
		num1 = width_final;
		h = height_final;
		str = medicao_HFM_1.nome_medicao;
		stringFormat1 = new StringFormat(StringFormatFlags.NoClip);
		stringFormat1.LineAlignment = StringAlignment.Near;
		stringFormat1.Alignment = StringAlignment.Center;
		solidBrush1.Color = cor_eixos;
		font2 = new Font("Arial", 10);
		font3 = new Font("Arial", 7);
		// Full scale for the unzoomed mode: 1000 raw units, or 2000 when the folder maximum
		// exceeds 1000.
		if (maior_valor_pasta > 1000)
		{
			fundo_escala = 2000;
		}
		else
		{
			fundo_escala = 1000;
		}
		if (!mostrar_varias_barras)
		{
			if (medicao_HFM_1.especificacao_medicao == 2)
			{
				solidBrush1.Color = cor_media;
			}
			else
			{
				solidBrush1.Color = cor_objetos;
			}
			// The single bar is the middle third of the central 80% of the width: for a width of
			// 814, x ≈ 298.5 and width ≈ 217.1.
			inicio_barra = 0.1 * num1 + 0.8 * num1 / 3;
			x = (float)inicio_barra;
			largura_barra = 0.8 * num1 / 3;
			width = (float)largura_barra;
			if (medicao_HFM_1.umidade == 0)
			{
				// A zero value still shows as a 1 px bar.
				altura_barra = 1;
			}
			else if (mostrar_medicao_zoom == true)
			{
				// Zoomed height is the value's fraction of the scale range; value 400 on scale 300
				// to 500 at height 450 gives 0.5 * 360 = 180 px.
				altura_barra = ((double)medicao_HFM_1.umidade - valor_inicio_escala) /
						(valor_final_escala - valor_inicio_escala) * 0.8 * h;
			}
			else
			{
				// Unzoomed height: value 500 with fundo_escala 1000 at height 450 gives 500 * 360
				// / 1000 = 180 px, drawn from y = 405 - 180 = 225.
				altura_barra = (int)medicao_HFM_1.umidade * 0.8 * h / (float)fundo_escala;
			}
			height = (float)altura_barra;
            y = (float)(0.8 * h + 0.1 * h - altura_barra);
			grafico1.FillRectangle(solidBrush1, x, y, width, height);
			num2 = (double)((float)height_final) * 0.08;
			height = (float)h;
			// The name is centred horizontally and placed 8% of the height above the bottom edge.
			y = (float)((double)height - (double)((float)num2));
			width = (float)(width_final / (double)2f);
			solidBrush1.Color = cor_eixos;
			System.Drawing.PointF pointF = new PointF(width, y);
			grafico1.DrawString(str, font2, solidBrush1, pointF, stringFormat1);
		}
		else if (mostrar_varias_barras == true)
		{
			if (impressao_selecionada || exportacao_selecionada)
			{
				// Print and export always start the first drawn bar just right of the 70 px axis
				// margin, whatever the scroll position.
				inicio_varias_barras = 70 + 9;
            }
			else
			{
				med_por_pixels = (double)(32768 - largura_Panel2) / (double)numero_medicoes_pasta_selecionada;
				// On screen the bar is placed at its absolute position in the wide panel; start
				// index 100 at 31.768 px per measurement puts it at x = 3263.
				inicio_varias_barras = (uint)(med_inicial_grafico * med_por_pixels + 70 + 2 + 15);
			}
			// Iterates the window set by the caller; the loop reuses solidBrush1, so its colour is
			// chosen again for each bar.
			for (num = (uint)med_inicial_grafico; num < num_med_a_mostrar; num++)
			{
				x = inicio_varias_barras;
				width = (float)largura_varias_barras;
				if (valor_medicoes_pasta[num] == 0)
				{
					altura_barra = 1;
				}
				else if (mostrar_medicao_zoom == true)
				{
					altura_barra = 0.8 * h;
					altura_barra = altura_barra * ((double)valor_medicoes_pasta[num] - valor_inicio_escala);
					altura_barra = altura_barra / (valor_final_escala - valor_inicio_escala);
				}
				else
				{
					altura_barra = (double)valor_medicoes_pasta[num] * 0.8 * h / fundo_escala;
				}
				height = (float)altura_barra;
                y = (float)(0.8 * h + 0.1 * h - altura_barra);
                // Measurements whose especificacao_medicao is 2 are drawn in the mean colour, all
                // others in the object colour.
                if (dados1.LeMedicao((uint)indice_pasta_temp, num).especificacao_medicao == 2)
				{
					solidBrush1.Color = cor_media;
				}
				else
				{
					solidBrush1.Color = cor_objetos;
				}
                //Highlight the selected measurement in light grey
                if (num == indice_medicao_selecionada)
                {
                    solidBrush2 = new SolidBrush(Color.FromArgb(224, 224, 224));
                    // The grey band is 7 px wider on each side than the bar and spans the plot
                    // from just below its top, painted before the bar so the bar shows on top of
                    // it.
                    grafico1.FillRectangle(solidBrush2, (float)(x - 7), (float)(height_final / 10d + 1), (float)(width + 14), (float)(8 * height_final / 10 + 0.05 * height_final));
                    solidBrush2.Dispose();
                }
                //Paint bar in graph with correct color, zoom and offset
                grafico1.FillRectangle(solidBrush1, x, y, width, height);
				//Calc x coordinate of the name
				width = (float)(inicio_varias_barras + largura_varias_barras / 2.0);
				// The name's centre x was taken from the old start before this 40 px advance to
				// the next slot.
				inicio_varias_barras = inicio_varias_barras + largura_varias_barras + largura_espaco_varias_barras;

				//Pick the right name from the array with the names
				string_nome_medicao_pasta = string_nome_todas_medicoes_pasta[num];
				//Print the name of the measurement below it
				num2 = (double)((float)height_final) * 0.08;
				height = (float)h;
				// Names sit 8% of the height above the bottom, under the horizontal axis.
				y = (float)((double)height - (double)((float)num2));
				//Adjust colour for the bottom measurement names
				solidBrush1.Color = cor_eixos;

				System.Drawing.PointF pointF = new PointF(width, y);
				grafico1.DrawString(string_nome_medicao_pasta, font3, solidBrush1, pointF, stringFormat1);
			}
		}
		// Numbers are shown with one decimal, a dot separator and no grouping.
		numberFormatInfo1 = new System.Globalization.NumberFormatInfo();
		numberFormatInfo1.NumberDecimalDigits = 1;
		numberFormatInfo1.NumberDecimalSeparator = ".";
		numberFormatInfo1.NumberGroupSeparator = "";
		// NaN and positive infinity print as a dash instead of a symbol.
		numberFormatInfo1.NaNSymbol = "-";
		numberFormatInfo1.PositiveInfinitySymbol = "-";
		stringFormat2 = new StringFormat(StringFormatFlags.NoClip);
		// Far line alignment puts the bottom of the text at the point, so the mean label sits just
		// above its line.
		stringFormat2.LineAlignment = StringAlignment.Far;
		stringFormat2.Alignment = StringAlignment.Center;
		font1 = new Font("Arial", 8f, FontStyle.Regular);
		System.Drawing.PointF pointF1 = new PointF();
		offset_altura_numeros_linhas_media = 0;
		offset_altura_numeros_linhas_referencia = 0;
		//Valor_Média
		if (mostrar_media_pasta)
		{
			// The mean line uses the same height formulas as the bars, so it lines up with the bar
			// tops on the same scale.
			if (media_pasta_selecionada_temp == 0)
			{
				altura_barra = 1;
			}
			else if (mostrar_medicao_zoom == true)
			{
				altura_barra = ((double)media_pasta_selecionada_temp - valor_inicio_escala) /
						(valor_final_escala - valor_inicio_escala) * 0.8 * h;
			}
			else
			{
				altura_barra = (double)((float)media_pasta_selecionada_temp * 0.8 * h / (float)fundo_escala);
			}
			height = (float)altura_barra;
            num3 = 0.8 * h + 0.1 * h - altura_barra;
            y = (float)num3;
			num3 = num1 / 10;
			x = 70;
			// In single-bar mode the line starts at 70 px and is 0.8 of the width long.
			width = (float)(num1 - 2 * num3);
			if (mostrar_varias_barras == true)
			{
				x = 70;
				// In multi-bar mode it spans the width less the two 70 px margins and 7 px.
				width = (float)(width_final - 2 * 70f - 7);
			}
			height = 2f;
			solidBrush1.Color = cor_media;
			grafico1.FillRectangle(solidBrush1, x, y, width, height);
			if (!mostrar_varias_barras)
			{
				// The mean is divided by 10 for display, the same unit as the Y-axis labels.
				valor_media = (float)media_pasta_selecionada_temp / 10;
				string_valor_media = valor_media.ToString("N", numberFormatInfo1);
				pointF1.X = 15f;
				pointF1.Y = (float)((double)y + (double)((float)offset_altura_numeros_linhas_media));
				grafico1.DrawString(string_valor_media, font1, solidBrush1, pointF1, stringFormat2);
			}
		}
		solidBrush1.Dispose();
		font1.Dispose();
		font2.Dispose();
		font3.Dispose();
		stringFormat1.Dispose();
		stringFormat2.Dispose();
	}

	public void Desenha_eixos(float width_final, float height_final)
	{
		SolidBrush solidBrush1 = new SolidBrush(cor_fundo);
		//Eixos
		solidBrush1.Color = cor_eixos;
		int num;
		double num1, num2;
		double num3;
		double num6;
		double num7;
		num6 = height_final;
		num3 = width_final / 10d;
		num7 = height_final / 10d;
		// Single-bar mode draws its own vertical axis; in multi-bar mode Desenha_estaticos draws
		// it instead so it follows the scroll offset.
		if (!mostrar_varias_barras)
		{
			x = 70f;
			y = (float)num7;
			width = 2f;
			// The plot height is 0.8 of the height, between the top and bottom 10% margins.
			num1 = (double)((float)height_final) - (float)(2.0 * (float)num7);
			height = (float)num1;
			grafico1.FillRectangle(solidBrush1, x, y, width, height);
            x = 70;
			num7 = num7 + num1;
			y = (float)num7;
			// The axis and grid lines are 0.8 of the width long, starting at x = 70.
			width = (float)(width_final - 2 * num3);
			height = 2f;
			grafico1.FillRectangle(solidBrush1, x, y, width, height);
			height = 1f;
			x = 70;
			// Steps up from the axis one interval at a time; at height 450 with 5 intervals the
			// lines fall at 333, 261, 189, 117 and 45.
			for (num = 1; num <= numero_linhas_escala; num++)
			{
				num7 = num7 - num1 / numero_linhas_escala;
				y = (float)num7;
				grafico1.FillRectangle(solidBrush1, x, y, width, height);
			}
		}
		else if (mostrar_varias_barras == true)
		{
			num2 = num6 - 2 * num7;
			x = 70f;
			num7 = num7 + num2;
			y = (float)num7;
			// The multi-bar axis spans the width less the two 70 px margins and 7 px, matching the
			// mean line.
			width = (float)(width_final - 2 * 70f - 7);
			height = 2f;
			grafico1.FillRectangle(solidBrush1, x, y, width, height);
            height = 1f;
            x = 70;
			for (num = 1; num <= numero_linhas_escala; num++)
			{
				num7 = num7 - num2 / numero_linhas_escala;
				y = (float)num7;
				grafico1.FillRectangle(solidBrush1, x, y, width, height);
			}
		}
	}

	//Desenha o título e subtitulo do grafico
	public void Desenha_titulo_subtitulo(float width_final, float height_final)
	{
		StringFormat stringFormat1;
		SolidBrush solidBrush1;
		System.Drawing.PointF pointF1;
		Font font2;
		Font font3;
		solidBrush1 = new SolidBrush(cor_eixos);
		font3 = new Font("Arial", 12, FontStyle.Bold);
		font2 = new Font("Arial", 8f);
		pointF1 = new PointF();
		stringFormat1 = new StringFormat(StringFormatFlags.NoClip);
		stringFormat1.LineAlignment = StringAlignment.Near;
		stringFormat1.Alignment = StringAlignment.Center;
		// The default title is rebuilt from subtitulo_principal_temp on every draw, overwriting
		// any custom title.
		if (titulo_padrao == true)
		{
			//Titulo principal
			titulo_principal = "Pasta" + ": " + subtitulo_principal_temp;
		}

		// Titles are centred on the visible Panel2 width, not on width_final.
		pointF1.X = (float)(largura_Panel2 / (double)2f);
		if (mostrar_varias_barras == true && !exportacao_selecionada)
		{
			// On screen in multi-bar mode the centre moves with the scroll offset so the title
			// stays over the visible part.
			pointF1.X = (float)(largura_Panel2 / (double)2f + (double)posicao_scrollbar);
		}
		pointF1.Y = 5;
		grafico1.DrawString(titulo_principal, font3, solidBrush1, pointF1, stringFormat1);

		// The default subtitle is empty.
		if (subtitulo_padrao == true)
		{
			//SubTitulo principal
			subtitulo_principal = "";
		}

		// Except in export, the subtitle centre always includes the scroll offset, in either bar
		// mode.
		if (exportacao_selecionada)
		{
			pointF1.X = (float)(largura_Panel2 / (double)2f);
		}
		else
		{
			pointF1.X = (float)(largura_Panel2 / (double)2f + posicao_scrollbar);
		}
		pointF1.Y = 20;
		grafico1.DrawString(subtitulo_principal, font2, solidBrush1, pointF1, stringFormat1);
	}

	//Desenha os titulos dos eixos
	public void Desenha_título_eixos(float width_final, float height_final)
	{
		SolidBrush solidBrush1 = new SolidBrush(cor_eixos);
		//Desenha o título eixos
		Font font2;
		double num1;
        System.Drawing.PointF pointF1;
        float num5;
		double num6, num7;
		num1 = width_final / (double)10f;
		num7 = height_final / (double)10f;
		font2 = new Font("Arial", 8f);
		// The Y-axis label starts at x = 40, or at the same distance from the visible left edge
		// when scrolled on screen.
		x = (float)40f;
		//Mostrar varias barras label for yaxis
		if (mostrar_varias_barras == true && !impressao_selecionada && !exportacao_selecionada)
		{
			x = (float)(posicao_scrollbar + 40);
		}
		// 40 px above the plot top; at height 450 this gives y = 5.
		num7 = num7 - 40;
		y = (float)num7;
		string text = "Total de\nUmidade";
		pointF1 = new PointF(x, y);
		grafico1.DrawString(text, font2, solidBrush1, pointF1);
		// The X-axis label sits 9% of the height above the bottom.
		num7 = (float)(0.09 * height_final);
		x = (float)num1;
		if (mostrar_varias_barras == true)
		{
			// The covering box starts 2 px below the horizontal axis, 0.91 of the height.
			num6 = height_final - 2 * num7;
			y = (float)(num7 + num6 + 2);
			height = (float)30;
			//Branco fundo para ficar por cima
			if (impressao_selecionada || exportacao_selecionada)
			{
				// A 60x30 background-coloured box is painted at the right edge over any bars so
				// the X-axis label is readable.
				x = (float)(width_final - 60);
			}
			else
			{
				x = (float)(largura_Panel2 - 60 + posicao_scrollbar);
			}
			num5 = 60;
			solidBrush1.Color = cor_fundo;
			grafico1.FillRectangle(solidBrush1, x, y, num5, height);
			if (impressao_selecionada || exportacao_selecionada)
			{
				width = (float)(width_final - 50 - 30);
			}
			else
			{
				width = (float)(largura_Panel2 - 50 + posicao_scrollbar);
			}
		}
		else
		{
			// In single-bar mode the X-axis label starts at 0.9 of the width.
			width = (float)(width_final - (double)x);
		}
		height = (float)height_final;
		// Equals height_final - 0.09 * height_final.
		y = (float)((double)((float)(-(float)num7)) + (double)height);
		solidBrush1.Color = cor_eixos;
		text = "Nome da\nMedição";
		pointF1 = new PointF(width, y);
		grafico1.DrawString(text, font2, solidBrush1, pointF1);
	}

	//Desenha os numeros nos eixos
	public void Desenha_numeros_eixo_Y(float width_final, float height_final)
	{
		int num;
		StringFormat stringFormat1;
		System.Globalization.NumberFormatInfo numberFormatInfo1;
		string str;
		Font font1;
		SolidBrush solidBrush1;
		solidBrush1 = new SolidBrush(cor_eixos);
		numberFormatInfo1 = new System.Globalization.NumberFormatInfo();
		numberFormatInfo1.NumberDecimalDigits = 1;
		numberFormatInfo1.NumberDecimalSeparator = ".";
		stringFormat1 = new StringFormat(StringFormatFlags.NoClip);
		stringFormat1.LineAlignment = StringAlignment.Center;
		stringFormat1.Alignment = StringAlignment.Far;
		font1 = new Font("Arial", 8f);
		float num1;
		double num3;
		System.Drawing.PointF pointF1;
		pointF1 = default(System.Drawing.PointF);
		num3 = height_final;
		num3 = num3 / (double)10f;
		x = 70;
		y = (float)num3;
		// The labels start at the horizontal axis (0.9 of the height) and climb by 0.8 of the
		// height per full scale.
		height = (float)(height_final - 2.0 * (double)y);
		y = (float)((double)y + (double)height);
		// Right-aligned 10 px left of the axis at x = 70.
		pointF1.X = (float)(x - (double)10f);
		pointF1.Y = y;
		if (mostrar_varias_barras == true && !impressao_selecionada && !exportacao_selecionada)
		{
			// On screen in multi-bar mode the labels follow the scroll offset to stay beside the
			// static axis.
			pointF1.X = (float)(posicao_scrollbar + 60);
		}
		// numero_linhas_escala + 1 labels, one per grid line including the axis.
		for (num = 0; num <= numero_linhas_escala; num++)
		{
			// Label = start / 10 + n * step; scale 300 to 500 with step 2.5 and 8 intervals gives
			// 30.0, 32.5 and so on up to 50.0.
			num1 = (float)(num * incremento_escala + valor_inicio_escala / (double)10f);
			str = num1.ToString("N", numberFormatInfo1);
			grafico1.DrawString(str, font1, solidBrush1, pointF1, stringFormat1);

			// Moves up by one grid interval, matching the spacing of Desenha_eixos.
			pointF1.Y = (float)((double)pointF1.Y - (float)(height / numero_linhas_escala));
		}
	}

	//Desenha as estaticas em cima do grafico
	public void Desenha_estaticos(float width_final, float height_final)
	{
		System.Globalization.NumberFormatInfo numberFormatInfo1;
		SolidBrush solidBrush1;
		double num4;
		StringFormat stringFormat1;
		double num6;
		Font font1;
		solidBrush1 = new SolidBrush(cor_fundo);
		System.Drawing.PointF pointF1;
		double num5;
		num4 = height_final;
		num6 = height_final / (double)10f;
		solidBrush1.Color = cor_fundo;
		// A strip of background colour 74 px wide, starting 4 px left of the visible edge, hides
		// bars scrolled under the left margin.
		if (impressao_selecionada || exportacao_selecionada)
		{
			x = (float)(-2 * 2);
		}
		else
		{
			x = (float)(posicao_scrollbar - 2 * 2);
		}
		y = 0;
		width = (float)(70 + 2 * 2);
		height = (float)height_final;
		grafico1.FillRectangle(solidBrush1, x, y, width, height);
		solidBrush1.Color = cor_eixos;
		//Eixos statico
		if (impressao_selecionada || exportacao_selecionada)
		{
			x = 70f;
        }
		else
		{
			// The vertical axis is redrawn on top of the strip at the visible left edge plus 70.
			x = (float)(70 + posicao_scrollbar);
		}
		y = (float)num6;
		width = 2f;
		// Same top and plot height as the other helpers: 10% margins above and below.
		num5 = (float)height_final - 2 * num6;
		height = (float)num5;
		grafico1.FillRectangle(solidBrush1, x, y, width, height);
		//Statico numeros eixo Y
		numberFormatInfo1 = new System.Globalization.NumberFormatInfo();
		numberFormatInfo1.NumberDecimalDigits = 1;
		numberFormatInfo1.NumberDecimalSeparator = ".";
		numberFormatInfo1.NumberGroupSeparator = "";
		numberFormatInfo1.NaNSymbol = "-";
		numberFormatInfo1.PositiveInfinitySymbol = "-";
		stringFormat1 = new StringFormat(StringFormatFlags.NoClip);
		stringFormat1.LineAlignment = StringAlignment.Far;
		stringFormat1.Alignment = StringAlignment.Center;
		font1 = new Font("Arial", 8f, FontStyle.Regular);
		pointF1 = default(System.Drawing.PointF);
		offset_altura_numeros_linhas_media = 0;
		offset_altura_numeros_linhas_referencia = 0;
		//Valor_Média
		if (mostrar_media_pasta)
		{
			// The mean value label is repeated here because the strip painted above covers the
			// left margin.
			if (media_pasta_selecionada_temp == 0)
			{
				altura_barra = 1;
			}
			else if (mostrar_medicao_zoom == true)
			{
				altura_barra = ((double)media_pasta_selecionada_temp - valor_inicio_escala) /
						(valor_final_escala - valor_inicio_escala) * 0.8 * num4;
			}
			else
			{
				altura_barra = (double)((float)media_pasta_selecionada_temp * 0.8 * num4 / (float)fundo_escala);
			}

			height = (float)altura_barra;
            num6 = 0.8 * num4 + 0.1 * num4 - altura_barra;
			y = (float)num6;
			solidBrush1.Color = cor_media;
			// Displayed in the same divide-by-10 units as the Y-axis labels.
			valor_media = (float)media_pasta_selecionada_temp / 10;
			string_valor_media = valor_media.ToString("N", numberFormatInfo1);
			pointF1.Y = (float)((double)y + (double)(float)offset_altura_numeros_linhas_media);
			if (impressao_selecionada || exportacao_selecionada)
			{
				pointF1.X = 15f;
			}
			else
			{
				// The label stays 15 px from the visible left edge while scrolling.
				pointF1.X = (float)(15d + posicao_scrollbar);
			}
			grafico1.DrawString(string_valor_media, font1, solidBrush1, pointF1, stringFormat1);
		}
	}

	//Exporta o grafico mostrado em tela para um arquivo de imagem (bmp, jpg ou png conforme a extensao)
	//A escala ja deve ter sido calculada pelo desenho em tela
	public bool ExportaGrafico(string arquivo)
	{
		// The screen surface is kept so the finally block can restore it whatever happens.
		Graphics grafico_tela = grafico1;
		try
		{
			int largura = panel1.Width, altura = panel1.Height;
			// In multi-bar mode the image holds only the current window: bars start - end at 40 px
			// each plus margins, at least the Panel2 width; bars 100 to 123 give 24 * 40 + 162 =
			// 1122 px.
			if (mostrar_varias_barras)
			{
				//Somente a janela de barras visivel em tela
				largura = Math.Max(largura_Panel2, (int)((num_med_a_mostrar - med_inicial_grafico) * (largura_varias_barras + largura_espaco_varias_barras) + largura_espaco_varias_barras + 2 * 70 + 7));
			}
			using (Bitmap imagem = new Bitmap(largura, altura))
			using (Graphics grafico_imagem = Graphics.FromImage(imagem))
			{
				// The helpers draw on grafico1, so it is pointed at the bitmap; the export flag
				// makes them use fixed positions with the first bar at x = 79.
				grafico1 = grafico_imagem;
				exportacao_selecionada = true;
				using (SolidBrush fundo = new SolidBrush(cor_fundo))
					grafico1.FillRectangle(fundo, 0, 0, largura, altura);
				// Same order as the screen draw, including the title and subtitle.
				if (medicao_selecionada)
				{
					Desenha_barras_grafico(largura, altura);
					Desenha_eixos(largura, altura);
					if (mostrar_varias_barras)
					{
						Desenha_estaticos(largura, altura);
					}
					Desenha_título_eixos(largura, altura);
					Desenha_titulo_subtitulo(largura, altura);
					Desenha_numeros_eixo_Y(largura, altura);
				}
				// The format is chosen by the file extension, case-insensitively.
				string extensao = System.IO.Path.GetExtension(arquivo).ToLowerInvariant();
				if (extensao == ".bmp")
				{
					imagem.Save(arquivo, System.Drawing.Imaging.ImageFormat.Bmp);
				}
				else if (extensao == ".jpg" || extensao == ".jpeg")
				{
					imagem.Save(arquivo, System.Drawing.Imaging.ImageFormat.Jpeg);
				}
				else
				{
					// Any other extension, or none, is saved as PNG regardless of the name.
					imagem.Save(arquivo, System.Drawing.Imaging.ImageFormat.Png);
				}
			}
			return true;
		}
		catch (Exception)
		{
			// Any exception, for example from saving the file, returns false instead of being
			// thrown.
			return false;
		}
		finally
		{
			// Restored on both success and failure so later screen draws use the screen surface
			// again.
			grafico1 = grafico_tela;
			exportacao_selecionada = false;
		}
	}

	//Calcula o fundo e as linhas de referencia do grafico, em funçãoo dos valores dos dados a mostrar
	public void Calcula_fundo_escala()
	{
		double num1;
		// Rounds the minimum down and the maximum up to whole hundreds; min 320 and max 480 give a
		// scale of 300 to 500.
		double num2 = Math.Floor(menor_valor_pasta / 100d);
		valor_inicio_escala = num2 * 100;
		num1 = Math.Ceiling(maior_valor_pasta / 100d);
		valor_final_escala = num1 * 100;
		// Both limits are equal when min and max are the same exact multiple of 100.
		if (valor_inicio_escala == valor_final_escala)
		{
			if (valor_inicio_escala > 100)
			{
				// The bottom is lowered to 100, or to 0 when it is 100 or less.
				valor_inicio_escala = 100;
			}
			else
			{
				valor_inicio_escala = 0;
			}
			if (valor_final_escala < 600)
			{
				// Below 600 the top is raised by 25 so the range is not zero; min = max = 300
				// gives 100 to 325.
				valor_final_escala = valor_final_escala + 0.25 * 100;
			}
		}
		incremento_escala = 2.5;
		// The same adjustment is repeated in hundreds so the line count matches the raw limits (3
		// and 3 become 1 and 3.25).
		if (num1 == num2)
		{
			if (num2 > 10 / 10)
			{
				num2 = 10 / 10;
			}
			else
			{
				num2 = 0;
			}
			if (num1 < 6 * 10 / 10)
			{
				num1 = num1 + (double)0.25;
			}
		}
		// Intervals at 2.5 display units; 300 to 500 gives 10 * 2 / 2.5 = 8, and 100 to 325 gives
		// 9.
		numero_linhas_escala = 10 * (num1 - num2) / incremento_escala;
		// Wide ranges use coarser steps: min 120 and max 1180 give 44 intervals, so the step
		// becomes 10 and the count becomes 11.
		if (numero_linhas_escala > 4 * 10)
		{
			incremento_escala = 10;
			numero_linhas_escala = 10 * (num1 - num2) / incremento_escala;
		}
		else if (numero_linhas_escala > 2 * 10)
		{
			// Between 21 and 40 intervals the step becomes 5 (integer 10 / 2).
			incremento_escala = 10 / 2;
			numero_linhas_escala = 10 * (num1 - num2) / incremento_escala;
		}
	}

	//Dispara o evento que actualiza a posiçao da barra de scroll
	protected void raise_EventoAtualizaValorScrollBar()
	{
		// The delegate is copied to a local first so a handler removed between the null check and
		// the call cannot cause a null reference.
		var eventoAtualizaValorScrollBar = EventoAtualizaValorScrollBar;
		if (eventoAtualizaValorScrollBar != null)
		{
			eventoAtualizaValorScrollBar();
		}
	}

	/// <summary>
	/// Public entry point for the owning form to raise the scroll bar event.
	/// </summary>
	public void DisparaEventoAtualizaValorScrollBar()
	{
		raise_EventoAtualizaValorScrollBar();
	}

	//Dispara o evento que actualiza o width do splitcontainer2Panel2
	protected void raise_EventoAtualizaWidthSplit2Panel2()
	{
		// Copied to a local for the same reason as the scroll bar event.
		var eventoAtualizaWidthSplit2Panel2 = EventoAtualizaWidthSplit2Panel2;
		if (eventoAtualizaWidthSplit2Panel2 != null)
		{
			eventoAtualizaWidthSplit2Panel2();
		}
	}

	/// <summary>
	/// DesenhaMedicao_tela calls this at the start and again before drawing a selected measurement.
	/// </summary>
	public void DisparaEventoAtualizaWidthSplit2Panel2()
	{
		raise_EventoAtualizaWidthSplit2Panel2();
	}
}
