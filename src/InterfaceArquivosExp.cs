/*
 * Writes the folders and HFM measurements held by a Dados object to disk in three forms: a binary
 * FHF file, a semicolon-separated CSV with UTM coordinates, and a TXT list of comments.
 * InicializacaoInterfaceArquivosExp must supply the Dados first. Each writer walks the folders by
 * index using Le_numero_pastas and LePasta, then walks each folder's measurements up to
 * numero_medicoes. For the CSV, the latitude and longitude strings are parsed into signed degrees
 * by retorna_graus_com_sinal and projected by Converte_coordenadas_UTM, which also leaves its
 * result in the public Easting and Northing fields. Any exception inside a writer is caught and
 * returned as false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

public class InterfaceArquivosExp : IDisposable {

    /// <summary>
    /// Set only by InicializacaoInterfaceArquivosExp, and every writer reads it. If it is unset,
    /// the writers hit an exception inside their try block and return false.
    /// </summary>
    private Dados dados1;

    /// <summary>
    /// Holds the last values projected by Converte_coordenadas_UTM. Each call overwrites it, so
    /// after a CSV export it describes only the final measurement.
    /// </summary>
    public double Northing;
    public double Easting;
    public int zona_UTM;
    public uint hemisferio_UTM;
    /// <summary>
    /// Set by EscreveArquivoCSV to "N" or "S" for the row being built; linha holds that row's text.
    /// </summary>
    public string hemisferio;
    public int flag1_export;
    public int flag2_export;
    public int flag3_export;
    public int flag_cabeçalho;
    public bool arquivo_novo;
    public string linha;
    public double[,,] coordenadas_UTM;

    public InterfaceArquivosExp() {
    }

    public void InicializacaoInterfaceArquivosExp(Dados dados) {
        this.dados1 = dados;
    }

    /// <summary>
    /// Grava todas as pastas de dados1 no formato FHF: "FHF" + versão 1, número de pastas e, por
    /// pasta, nome, número de medições e as medições. Inteiros de 32 bits big-endian; textos com o
    /// tamanho em bytes seguido dos bytes UTF-8. salvardireto não muda o conteúdo gravado.
    /// </summary>
    public bool EscreveArquivoFHF(string arquivo, bool salvardireto) {
        try {
            using (FileStream fluxo = new FileStream(arquivo, FileMode.Create, FileAccess.Write)) {
                // Writes big-endian, so 258 becomes the bytes 00 00 01 02.
                void EscreveUInt(uint valor) {
                    fluxo.WriteByte((byte)(valor >> 24));
                    fluxo.WriteByte((byte)(valor >> 16));
                    fluxo.WriteByte((byte)(valor >> 8));
                    fluxo.WriteByte((byte)valor);
                }
                void EscreveTexto(string texto) {
                    // A null text is written like an empty one, as length 0 with no bytes
                    // following. The length counts UTF-8 bytes, so "ã" gives 2.
                    byte[] bytes = Encoding.UTF8.GetBytes(texto ?? "");
                    EscreveUInt((uint)bytes.Length);
                    fluxo.Write(bytes, 0, bytes.Length);
                }
                // The file starts with the letters FHF followed by format version byte 1.
                fluxo.Write(new byte[] { (byte)'F', (byte)'H', (byte)'F', 1 }, 0, 4);
                // The folder count precedes the folder records, and likewise each folder's
                // measurement count precedes its measurements, so a reader knows how many records
                // follow.
                EscreveUInt(dados1.Le_numero_pastas());
                for (uint p = 0; p < dados1.Le_numero_pastas(); p++) {
                    Pasta pasta = dados1.LePasta(p);
                    EscreveTexto(pasta.nome_pasta);
                    EscreveUInt(pasta.numero_medicoes);
                    for (uint m = 0; m < pasta.numero_medicoes; m++) {
                        Medicao_HFM medicao = pasta.medicao_HFM[m];
                        EscreveTexto(medicao.nome_medicao);
                        EscreveUInt(medicao.umidade);
                        EscreveUInt(medicao.especificacao_medicao);
                        EscreveTexto(medicao.latitude);
                        EscreveTexto(medicao.longitude);
                        EscreveTexto(medicao.comentario);
                    }
                }
            }
        }
        catch (Exception) {
            return false;
        }
        // Cleared only after the stream has closed without an exception, so a failed save leaves
        // the data marked as unsaved.
        dados1.dados_nao_salvos = false;
        return true;
    }

    /// <summary>
    /// Exporta todas as medições em CSV (separador ";", decimais com "."), com as coordenadas UTM
    /// calculadas por Converte_coordenadas_UTM.
    /// </summary>
    public bool EscreveArquivoCSV(string arquivo) {
        try {
            using (StreamWriter escritor = new StreamWriter(arquivo, false, Encoding.UTF8)) {
                escritor.WriteLine("Pasta;Medição;Umidade (%);Especificação;Latitude;Longitude;Zona UTM;Hemisfério;Easting (m);Northing (m)");
                for (uint p = 0; p < dados1.Le_numero_pastas(); p++) {
                    Pasta pasta = dados1.LePasta(p);
                    for (uint m = 0; m < pasta.numero_medicoes; m++) {
                        Medicao_HFM medicao = pasta.medicao_HFM[m];
                        // Each measurement gets a fresh CoordenadasUTM to receive its zone,
                        // hemisphere, Easting and Northing.
                        CoordenadasUTM coordenadas = new CoordenadasUTM();
                        Converte_coordenadas_UTM(pasta, m, coordenadas);
                        hemisferio = coordenadas.hemisferio == 1 ? "N" : "S";
                        // umidade is divided by 10, so 537 is written as 53.7. The invariant
                        // culture keeps "." as the decimal point, so numbers never contain the ";"
                        // separator.
                        linha = pasta.nome_pasta + ";" + medicao.nome_medicao + ";" +
                            (medicao.umidade / 10.0).ToString("0.0", CultureInfo.InvariantCulture) + ";" +
                            medicao.especificacao_medicao + ";" + medicao.latitude + ";" + medicao.longitude + ";" +
                            coordenadas.zona_UTM + ";" + hemisferio + ";" +
                            coordenadas.Easting.ToString("0.00", CultureInfo.InvariantCulture) + ";" +
                            coordenadas.Northing.ToString("0.00", CultureInfo.InvariantCulture);
                        escritor.WriteLine(linha);
                    }
                }
            }
            return true;
        }
        catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// Exporta os comentários: por pasta uma linha "Pasta: nome" e uma linha "medição: comentário"
    /// para cada medição comentada.
    /// </summary>
    public bool EscreveArquivoTXT(string arquivo) {
        try {
            using (StreamWriter escritor = new StreamWriter(arquivo, false, Encoding.UTF8)) {
                for (uint p = 0; p < dados1.Le_numero_pastas(); p++) {
                    Pasta pasta = dados1.LePasta(p);
                    // This header line is written for every folder, even one with no commented
                    // measurements.
                    escritor.WriteLine("Pasta: " + pasta.nome_pasta);
                    for (uint m = 0; m < pasta.numero_medicoes; m++) {
                        if (!string.IsNullOrEmpty(pasta.medicao_HFM[m].comentario)) {
                            escritor.WriteLine(pasta.medicao_HFM[m].nome_medicao + ": " + pasta.medicao_HFM[m].comentario);
                        }
                    }
                }
            }
            return true;
        }
        catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// Parses "DDD° MM.MMMM' H" into unsigned decimal degrees. For "012° 30.5000' S", the text
    /// before "°" gives 12. The +2 skips the degree sign and the following space, so the text from
    /// there up to "." gives 30. The digits after "." give 5000/10000 = 0.5, and (30 + 0.5)/60 adds
    /// 0.508333, returning 12.508333. A string lacking "°", "." or "'" makes Substring throw, which
    /// EscreveArquivoCSV turns into false.
    /// </summary>
    public double Converte_valor_int(string coordenada_geral) {
        string str = null;
        double parte_inteira_valor, parte_fracionada_valor;
        int index_parte_fracionada;
        int simbolo_graus = coordenada_geral.IndexOf("°");
        str = coordenada_geral.Substring(0, simbolo_graus);
        parte_inteira_valor = System.Convert.ToDouble(str);
        index_parte_fracionada = coordenada_geral.IndexOf(".");
        str = coordenada_geral.Substring(simbolo_graus + 2, index_parte_fracionada - (simbolo_graus + 2));
        parte_fracionada_valor = System.Convert.ToDouble(str);
        double valor_casa_decimal;
        int simbolo_min = coordenada_geral.IndexOf("'");
        str = coordenada_geral.Substring(index_parte_fracionada + 1, simbolo_min - (index_parte_fracionada + 1));
        valor_casa_decimal = System.Convert.ToDouble(str) / 10000;
        parte_fracionada_valor = (parte_fracionada_valor + valor_casa_decimal) / 60;
        return parte_inteira_valor + parte_fracionada_valor;
    }

    public string determina_sinal(string coordenada_geral) {
        string str = " ";

        // S or W gives "-", and N or E gives "+". Otherwise the result is a blank, which
        // retorna_graus_com_sinal treats as positive.
        if (coordenada_geral.Contains("S") | coordenada_geral.Contains("W")) {
            str = "-";
        }
        else {
            if (coordenada_geral.Contains("N") | coordenada_geral.Contains("E")) {
                str = "+";
            }
        }
        return str;
    }

    /// <summary>
    /// Projects one measurement to UTM using WGS 84 axes and scale factor 0.9996. It writes the
    /// zone, the hemisphere (1 north, 0 south), Easting and Northing into temp_coord and into this
    /// object's fields. A measurement with especificacao_medicao 2 is projected from zero latitude
    /// and longitude instead of its stored strings.
    /// </summary>
    public void Converte_coordenadas_UTM(Pasta pasta_exp, uint medicao, CoordenadasUTM temp_coord) {

        double latVal;
        double Y;
        double k0, valor_zonaUTM, valor_esf1, valor_esf2, valor_esf3, valor_esf4, valor_esf5;
        string coord_lat = null;
        string coord_long = null;

        if (pasta_exp.medicao_HFM[medicao].especificacao_medicao == 2) {
            coord_lat = "000° 00.0000' S";
            coord_long = "000° 00.0000' W";
        }
        else {
            coord_lat = pasta_exp.medicao_HFM[medicao].latitude;
            coord_long = pasta_exp.medicao_HFM[medicao].longitude;
        }

        double val_MedidaVaga;
        double valor_RD;
        double OMn;
        double _RD, _e2, _e22, _e23, _e24, _ep2, _e12, _Rn, _Ry;
        double val_MedidaLong,val_MedidaLat;
        int HSN;
        int ZonaUTM;
        double _E0, utm_e;
        val_MedidaLong = retorna_graus_com_sinal(coord_long);
        val_MedidaLat = retorna_graus_com_sinal(coord_lat);
        latVal = val_MedidaLat * (Math.PI / 180.0);

        double a = 6378137;
        double b = 6356752.3142;

        k0 = 0.9996;
        // Here e is (a − b)/(a + b). The lines below build the meridian arc series from its
        // powers, and valor_Rn is the arc length from the equator to latVal, scaled by k0.
        double e = (a - b) / (a + b);
        Y = (5 * e * e / 4 * (1 - e));
        Y = Y + (81 * Math.Pow(e, 4) / 64 * (1 - e));
        Y = Y + (1 - e);
        valor_esf5 = Y * a;
        valor_esf4 = 55 * Math.Pow(e, 4) / 64;
        valor_esf3 = 1 - e - (7 * e * e / 8) * (1 - e);
        valor_esf2 = valor_esf3 + valor_esf4;
        valor_esf1 = a * 3 * e / 2 * valor_esf2;
        double valor_Rn4 = a * 15 * e * e / 16 * (1 - e + ((3 * e * e / 4) * (1 - e)));
        double valor_Rn3 = a * 35 * e * e * e / 48 * (1 - e + 11 * e * e / 16);
        double valor_Rn2 = a * 315 * e * e * e * e / 512 * (1 - e);
        double valor_Rn1 = valor_esf5 * latVal - valor_esf1 * Math.Sin(2.0 * latVal) + valor_Rn4 *
        Math.Sin(4.0 * latVal) - valor_Rn3 * Math.Sin(6.0 * latVal) + valor_Rn2 * Math.Sin(8.0 * latVal);
        double valor_Rn = valor_Rn1 * k0;
        // _ep2 becomes sqrt(1 − b²/a²), the first eccentricity. valor_RD becomes a/sqrt(1 − e²
        // sin²φ), the prime-vertical radius of curvature.
        _ep2 = (1 - b / a * (b / a));
        _ep2 = Math.Pow(_ep2, 0.5);
        double valor_RnRD = _ep2 * Math.Sin(latVal) * (_ep2 * Math.Sin(latVal));
        _RD = 1 - valor_RnRD;
        _RD = Math.Pow(_RD, 0.5);
        valor_RD = a / _RD;
        // Numerically equal to π/648000, one arc second in radians.
        OMn = 4.84813681109536E-06;
        // The longitude offset p used below is in units of 10,000 arc seconds, so OMn² · 1e8 · p²
        // equals the offset in radians squared. The 1e16 with OMn⁴ in _e24 does the same for the
        // fourth power.
        val_MedidaVaga = (valor_RD * Math.Sin(latVal) * Math.Cos(latVal) * Math.Pow(OMn, 2) * k0 * 100000000D) / 2;

        // Second eccentricity squared, e²/(1 − e²).
        _e12 = _ep2 * (_ep2 / (1 - (_ep2 * _ep2)));
        _e22 = valor_RD * Math.Sin(latVal) * Math.Pow(OMn, 4) * Math.Pow(Math.Cos(latVal), 3) / 24;
        _e23 = (5 - Math.Pow(Math.Tan(latVal), 2) + (9 * _e12 * Math.Pow(Math.Cos(latVal), 2)) + (4 * _e12 * _e12 * Math.Pow(Math.Cos(latVal), 4)));
        _e24 = _e22 * _e23 * 10000000000000000D * k0;

        // Derives the zone from longitude. For −46.5 W, (180 − 46.5)/6 + 1 = 23.25, floored to
        // zone 23. For 10 E, 10/6 + 31 = 32.67, giving zone 32.
        if (coord_long.Contains("W")) {
            _e2 = (180 + val_MedidaLong) / 6 + 1;
        }
        else {
            _e2 = val_MedidaLong / 6 + 31;
        }

        _e22 = Math.Floor(_e2);
        ZonaUTM = Convert.ToInt32(_e22);
        // Central meridian of the zone: zone 23 gives 23·6 − 183 = −45.
        _E0 = (ZonaUTM) * 6 - 180 - 3;
        utm_e = 0.36;
        // The factor 0.36 (3600/10000) turns degrees into units of 10,000 arc seconds. For −46.5
        // against −45, this gives −1.5 · 0.36 = −0.54.
        valor_zonaUTM = (val_MedidaLong - _E0) * utm_e;
        _Rn = valor_Rn + (val_MedidaVaga * Math.Pow(valor_zonaUTM, 2)) + (_e24 * Math.Pow(valor_zonaUTM, 4));

        // Southern latitudes get the 10,000,000 m false northing. A latitude of 0 makes every term
        // of _Rn zero, so an equator point without "N", such as specification 2, is reported as
        // northern with Northing 0.
        if (coord_lat.Contains("N")) {
            HSN = 1;
            Northing = _Rn;
        }
        else {
            if (_Rn != 0) {
                Northing = 10000000 + _Rn;
                HSN = 0;
            }
            else {
                HSN = 1;
                Northing = 0.0;
            }
        }

        // Computes the first- and third-order longitude terms, which are added to the 500,000 m
        // false easting at the central meridian.
        valor_esf3 = valor_RD * Math.Cos(latVal);
        valor_esf3 = valor_esf3 * OMn;
        valor_esf3 = valor_esf3 * k0;
        valor_esf3 = valor_esf3 * 10000;
        valor_esf2 = Math.Pow(OMn * Math.Cos(latVal), 3.0);
        valor_esf2 = valor_esf2 * (valor_RD / 6);
        valor_esf4 = (1 - Math.Pow(Math.Tan(latVal), 2) + (_e12 * (Math.Pow(Math.Cos(latVal), 2.0))));
        valor_esf1 = valor_esf2 * valor_esf4 * k0 * 1000000000000;
        _Ry = 500000 + ((valor_esf3 * valor_zonaUTM) + (valor_esf1 * valor_zonaUTM * valor_zonaUTM * valor_zonaUTM));

        Easting = _Ry;

        temp_coord.Easting = Easting;
        temp_coord.Northing = Northing;
        temp_coord.zona_UTM = ZonaUTM;
        temp_coord.hemisferio = (uint)HSN;
    }

    /// <summary>
    /// Combines the magnitude with the hemisphere letter. "012° 30.5000' S" gives −12.508333, while
    /// N, E or no letter stays positive.
    /// </summary>
    public double retorna_graus_com_sinal(string coordenada_geral) {
        double valor;
        double geo_graus;
        string sinal = null;
        geo_graus = Converte_valor_int(coordenada_geral);
        sinal = determina_sinal(coordenada_geral);
        if (sinal == "-") {
            valor = geo_graus * (-1);
        }
        else {
            valor = geo_graus;
        }
        return valor;
    }

    /// <summary>
    /// Only an explicit Dispose call, with disposing set to true, reaches LiberaRecursos.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (disposing) {
            LiberaRecursos();
        }
    }

    private void LiberaRecursos() {
    }

    #region IDisposable Members
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
