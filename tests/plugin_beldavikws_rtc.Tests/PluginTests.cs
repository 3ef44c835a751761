/*
 * Runs the plugin through its IPluginSolucao interface against the stub prefeitura server from the
 * shared Ambiente fixture. Each test loads an example lot from the exemplo folder, gives its first
 * RPS a fresh number, and sends it. It then reads back what the plugin produced: the plugin's
 * response, the controle files, or the DPS found inside the NFS-e that a lot query returns. The
 * checks look up DPS fields by slash-separated paths in the nfse namespace. The query and cancel
 * helpers load a template request, change one identifying field, and return the raw response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using nfsetipos;
using Xunit;

namespace plugin_beldavikws_rtc.Tests
{
    public class PluginTests : IClassFixture<Ambiente>
    {
        /// <summary>
        /// Prefix of the controle file names the first test reads; the test never sets it, so it
        /// has to match the CNPJ the lots carry.
        /// </summary>
        private const string CNPJ = "11222333000181";
        private static readonly XNamespace NFSE = "http://www.sped.fazenda.gov.br/nfse";
        /// <summary>
        /// Static, so the count carries over between test instances. The stub server lives in the
        /// shared fixture and refuses a second DPS with the same inscrição, série and number, so
        /// every lot needs a number not used before; the first call gets 1001.
        /// </summary>
        private static int ultimoRps = 1000;
        private readonly Ambiente a;

        public PluginTests(Ambiente ambiente)
        {
            a = ambiente;
        }

        // Um lote de exemplo com um número de RPS ainda não usado
        private static BeltaroEnviarLoteRpsEnvio Lote(string arquivo)
        {
            BeltaroEnviarLoteRpsEnvio envio = Ambiente.Le<BeltaroEnviarLoteRpsEnvio>(arquivo);
            // Only ListaRps[0] is renumbered, so example lots are expected to carry one RPS.
            Rps(envio).Rps.IdentificacaoRps.Numero = (++ultimoRps).ToString();
            return envio;
        }

        private static tcInfDeclaracaoPrestacaoServico Rps(BeltaroEnviarLoteRpsEnvio envio)
        {
            return envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
        }

        private static string Valor(string xml, string nome)
        {
            // Matches on local name in any namespace and takes the first match in document order.
            // It returns null when no element matches, so assertions can expect null for absent
            // fields. A response that is not XML makes XDocument.Parse throw.
            return XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == nome)?.Value;
        }

        private string Envia(BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = "";
            a.Plugin.BeltaroEnviarLoteRps(envio, a.Url, a.Certificado, ref resposta);
            // Null when the response has no Protocolo element, e.g. when the service refused the
            // DPS.
            return Valor(resposta, "Protocolo");
        }

        private string ConsultaLote(string protocolo)
        {
            BeltaroConsultarLoteRpsEnvio envio = Ambiente.Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = "";
            a.Plugin.BeltaroConsultarLoteRps(envio, a.Url, a.Certificado, ref resposta);
            return resposta;
        }

        private string ConsultaNfse(string numero)
        {
            BeltaroConsultarNfseEnvio envio = Ambiente.Le<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml");
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = numero;
            string resposta = "";
            a.Plugin.BeltaroConsultarNfse(envio, a.Url, a.Certificado, ref resposta);
            return resposta;
        }

        private string Cancela(string numero)
        {
            BeltaroCancelarNfseEnvio envio = Ambiente.Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
            string resposta = "";
            a.Plugin.BeltaroCancelarNfse(envio, a.Url, a.Certificado, ref resposta);
            return resposta;
        }

        // A DPS que o serviço recebeu, lida da NFS-e que a consulta do lote devolve
        private XElement DpsEmitida(BeltaroEnviarLoteRpsEnvio envio)
        {
            // Sends the lot, queries it by protocol, then parses the NfseXml element's text as a
            // second XML document. Single throws unless that NFS-e holds exactly one infDPS.
            string nfse = Valor(ConsultaLote(Envia(envio)), "NfseXml");
            return XElement.Parse(nfse).Descendants(NFSE + "infDPS").Single();
        }

        private static string Campo(XElement elemento, string caminho)
        {
            // Each path segment is one child step in the nfse namespace. Once a step is missing
            // the null carries through, so "prest/regTrib/regApTribSN" gives null whether regTrib
            // or regApTribSN is absent.
            foreach (string nome in caminho.Split('/'))
                elemento = elemento?.Element(NFSE + nome);
            return elemento?.Value;
        }

        private static string NumeroDaChave(string chave)
        {
            // The protocol is the stub's 50-digit access key: 7 digits of cLocEmi, two one-digit
            // codes and a 14-digit inscription fill positions 0-22, and the next 13 digits are the
            // NFS-e number. Parsing as long drops the padding, so "0000000000042" gives "42".
            return long.Parse(chave.Substring(23, 13)).ToString();
        }

        [Fact]
        public void EnviarLoteRps_DoisLotesRecebemProtocolosDistintosEGravamControle()
        {
            BeltaroEnviarLoteRpsEnvio lote1 = Lote("lote1.xml");
            string protocolo1 = Envia(lote1);
            string protocolo2 = Envia(Lote("lote2.xml"));

            // 50 digits is the full length of the stub's key: 7+1+1+14+13+4+9 digits plus the
            // check digit.
            Assert.Matches("^[0-9]{50}$", protocolo1);
            Assert.Matches("^[0-9]{50}$", protocolo2);
            Assert.NotEqual(protocolo1, protocolo2);

            string numeroRps = Rps(lote1).Rps.IdentificacaoRps.Numero;
            // The path is relative, so it resolves inside the temporary folder Ambiente made
            // current.
            string[] controle = File.ReadAllLines("controle\\" + CNPJ + "." + protocolo1);
            // The controle record starts with the RPS number and série, then the protocol. Line
            // index 2 is not checked, and index 3 holds the NFS-e number.
            Assert.Equal(new[] { numeroRps + "|A", protocolo1 }, controle.Take(2));
            Assert.Equal(NumeroDaChave(protocolo1), controle[3]);
            // The same record has to be found under three names: the protocol, the RPS number plus
            // série, and the NFS-e number.
            Assert.Equal(controle, File.ReadAllLines("controle\\" + CNPJ + "." + numeroRps + ".A"));
            Assert.Equal(controle, File.ReadAllLines("controle\\" + CNPJ + "." + controle[3]));
        }

        [Fact]
        public void EnviarLoteRps_DpsRepetidaRecebeMensagemDoServico()
        {
            BeltaroEnviarLoteRpsEnvio lote = Lote("lote1.xml");
            Envia(lote);
            string resposta = "";
            // Sends the same lot object again, so the RPS number repeats. The stub answers with
            // its "já emitida" error, which the plugin is expected to pass on under code E90.
            a.Plugin.BeltaroEnviarLoteRps(lote, a.Url, a.Certificado, ref resposta);

            Assert.Equal("E90", Valor(resposta, "Codigo"));
            Assert.Contains("já emitida", Valor(resposta, "Mensagem"));
        }

        [Fact]
        public void ConsultarLoteRps_PeloProtocoloDevolveANfseEDesconhecidoASituacao3()
        {
            string protocolo = Envia(Lote("lote1.xml"));

            string resposta = ConsultaLote(protocolo);
            // A lot that was processed is expected to report Situacao 4, with the number cut out
            // of the key and the lot's série.
            Assert.Equal("4", Valor(resposta, "Situacao"));
            Assert.Equal(NumeroDaChave(protocolo), Valor(resposta, "Numero"));
            Assert.Equal("A", Valor(resposta, "Serie"));

            // Replacing the first digit changes the cLocEmi part of the key. The lookup of this
            // altered key is expected to fail with Situacao 3 and the stub's "não encontrada"
            // text.
            resposta = ConsultaLote("1" + protocolo.Substring(1));
            Assert.Equal("3", Valor(resposta, "Situacao"));
            Assert.Contains("não encontrada", Valor(resposta, "Mensagem"));
        }

        [Fact]
        public void ConsultarNfseRps_PeloRpsDevolveANfse()
        {
            BeltaroEnviarLoteRpsEnvio lote = Lote("lote2.xml");
            string protocolo = Envia(lote);

            BeltaroConsultarNfseRpsEnvio envio = Ambiente.Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = Rps(lote).Rps.IdentificacaoRps.Numero;
            string resposta = "";
            a.Plugin.BeltaroConsultarNfseRps(envio, a.Url, a.Certificado, ref resposta);

            Assert.Equal(NumeroDaChave(protocolo), Valor(resposta, "Numero"));
            // The plugin reports the access key as CodigoVerificacao, so it must equal the
            // protocol the send returned.
            Assert.Equal(protocolo, Valor(resposta, "CodigoVerificacao"));
        }

        [Fact]
        public void ConsultarNfse_PeloNumeroCurtoOuLongoDevolveANfseESemControleE99()
        {
            string protocolo = Envia(Lote("lote1.xml"));
            string numero = NumeroDaChave(protocolo);

            // Both forms must find the same NFS-e: the bare number, and a 15-character form of
            // "2026" plus the number padded to 11 digits (number 7 gives "202600000000007").
            foreach (string pedido in new[] { numero, "2026" + numero.PadLeft(11, '0') })
            {
                string resposta = ConsultaNfse(pedido);
                Assert.Equal(numero, Valor(resposta, "Numero"));
                Assert.Equal(protocolo, Valor(resposta, "CodigoVerificacao"));
            }

            // A number the stub is not expected to have issued in these tests, so no controle
            // record names it; the expected error code is E99.
            Assert.Equal("E99", Valor(ConsultaNfse("987654"), "Codigo"));
        }

        [Fact]
        public void CancelarNfse_CancelaUmaVezERecusaASegunda()
        {
            string numero = NumeroDaChave(Envia(Lote("lote1.xml")));

            string resposta = Cancela(numero);
            Assert.Equal(numero, Valor(resposta, "Numero"));
            Assert.NotNull(Valor(resposta, "DataHora"));

            // The stub records cancelled keys in a set, so the second request is refused; the
            // plugin is expected to report that under code E90.
            resposta = Cancela(numero);
            Assert.Equal("E90", Valor(resposta, "Codigo"));
            Assert.Contains("cancelada", Valor(resposta, "Mensagem"));
        }

        [Fact]
        public void EnviarLoteRpsSincrono_NaoImplementado()
        {
            string resposta = "";
            // One attempt with no interval. The plugin is expected to answer with the
            // not-implemented message naming EnviarLoteRpsSincrono.
            a.Plugin.BeltaroEnviarLoteRpsSincrono(Lote("lote1.xml"), a.Url, a.Certificado, 1, 0, ref resposta);

            Assert.Contains("EnviarLoteRpsSincrono não implementada", Valor(resposta, "Mensagem"));
        }

        /// <summary>
        /// Rows map OptanteSimplesNacional and RegimeEspecialTributacao onto regTrib. Optante 2
        /// gives opSimpNac 1 with no regApTribSN. Optante 1 with regime 5 gives opSimpNac 2.
        /// Optante 1 with regime 1 gives opSimpNac 3, regApTribSN 1 and regEspTrib 3.
        /// </summary>
        [Theory]
        [InlineData(2, 0, "1", null, "0")]
        [InlineData(1, 5, "2", null, "0")]
        [InlineData(1, 1, "3", "1", "3")]
        public void RegimeTributario_SimplesNacionalERegimeEspecial(sbyte optante, sbyte regime, string opSimpNac, string regApTribSN, string regEspTrib)
        {
            BeltaroEnviarLoteRpsEnvio lote = Lote("lote1.xml");
            Rps(lote).OptanteSimplesNacional = optante;
            Rps(lote).RegimeEspecialTributacao = regime;

            XElement dps = DpsEmitida(lote);

            Assert.Equal(opSimpNac, Campo(dps, "prest/regTrib/opSimpNac"));
            Assert.Equal(regApTribSN, Campo(dps, "prest/regTrib/regApTribSN"));
            Assert.Equal(regEspTrib, Campo(dps, "prest/regTrib/regEspTrib"));
        }

        /// <summary>
        /// With ValorCsll fixed at 10, vRetCSLL is 0.00 when tpRetPisCofins is absent. Types 1 and
        /// 4 differ by 10.00, and vPis drops to 0.00 only for type 1. The remaining amounts come
        /// from lote1.xml.
        /// </summary>
        [Theory]
        [InlineData(null, "0.00", "6.50")]
        [InlineData("1", "46.50", "0.00")]
        [InlineData("4", "36.50", "6.50")]
        public void RetencaoFederal_vRetCSLLPorTpRetPisCofins(string tpRetPisCofins, string vRetCSLL, string vPis)
        {
            BeltaroEnviarLoteRpsEnvio lote = Lote("lote1.xml");
            Rps(lote).Servico.tpRetPisCofins = tpRetPisCofins;
            Rps(lote).Servico.Valores.ValorCsll = 10m;

            XElement dps = DpsEmitida(lote);

            Assert.Equal(vRetCSLL, Campo(dps, "valores/trib/tribFed/vRetCSLL"));
            Assert.Equal(vPis, Campo(dps, "valores/trib/tribFed/piscofins/vPis"));
        }

        /// <summary>
        /// Each row pairs IssRetido and ExigibilidadeISS with the tribMun fields expected in the
        /// DPS. Only retained ISS (1) yields tpRetISSQN 2 and a pAliq. Exigibilidade 5 yields
        /// tpImunidade 0, and 7 yields exigSusp/tpSusp 2.
        /// </summary>
        [Theory]
        [InlineData(1, 1, "1", "2", "5.00", null, null)]
        [InlineData(2, 4, "3", "1", null, null, null)]
        [InlineData(2, 5, "2", "1", null, null, "0")]
        [InlineData(2, 7, "1", "1", null, "2", null)]
        public void Iss_RetencaoEExigibilidade(sbyte issRetido, sbyte exigibilidade, string tribISSQN, string tpRetISSQN, string pAliq, string tpSusp, string tpImunidade)
        {
            BeltaroEnviarLoteRpsEnvio lote = Lote("lote2.xml");
            Rps(lote).Servico.IssRetido = issRetido;
            Rps(lote).Servico.ExigibilidadeISS = exigibilidade;

            XElement dps = DpsEmitida(lote);

            Assert.Equal(tribISSQN, Campo(dps, "valores/trib/tribMun/tribISSQN"));
            Assert.Equal(tpRetISSQN, Campo(dps, "valores/trib/tribMun/tpRetISSQN"));
            Assert.Equal(pAliq, Campo(dps, "valores/trib/tribMun/pAliq"));
            Assert.Equal(tpSusp, Campo(dps, "valores/trib/tribMun/exigSusp/tpSusp"));
            Assert.Equal(tpImunidade, Campo(dps, "valores/trib/tribMun/tpImunidade"));
        }

        [Fact]
        public void TomadorEstrangeiro_NifEEnderecoNoExteriorComComplementos()
        {
            const string CNPJ_CONFIGURADO = "99888777000166";
            // The ini goes under the temporary working folder, keyed by a CNPJ the other tests do
            // not use. Swapping the lot's CNPJ to it makes this configuration apply only here.
            Directory.CreateDirectory("configurador");
            File.WriteAllText(Path.Combine("configurador", CNPJ_CONFIGURADO + ".ini"), "estProvExterior=Ontario\n");

            BeltaroEnviarLoteRpsEnvio lote = Lote("lote2.xml");
            lote.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = CNPJ_CONFIGURADO;
            tcIdentificacaoRps rps = Rps(lote).Rps.IdentificacaoRps;
            // Complements are matched to the RPS by number, série and type. cidadeExterior is
            // expected to become xCidade, while estProvExterior from the ini comes out in upper
            // case.
            lote.ComplementosRps = new[] { Complemento(rps, "cidadeExterior", "Toronto") };

            XElement toma = DpsEmitida(lote).Element(NFSE + "toma");

            // NIF and cPais are not set by the test, so they come from lote2.xml.
            Assert.Equal("98765432", Campo(toma, "NIF"));
            Assert.Equal("249", Campo(toma, "end/endExt/cPais"));
            Assert.Equal("EXTERIOR", Campo(toma, "end/endExt/cEndPost"));
            Assert.Equal("Toronto", Campo(toma, "end/endExt/xCidade"));
            Assert.Equal("ONTARIO", Campo(toma, "end/endExt/xEstProvReg"));
        }

        /// <summary>
        /// Arguments alternate name, value, name, value; an odd count throws on the last name.
        /// </summary>
        private static tcComplementoRps Complemento(tcIdentificacaoRps rps, params string[] nomesValores)
        {
            tcComplementoRps complemento = new tcComplementoRps { Numero = rps.Numero, Serie = rps.Serie, Tipo = rps.Tipo };
            for (int i = 0; i < nomesValores.Length; i += 2)
                complemento.Campos.Add(new tcCampoComplemento { Nome = nomesValores[i], Valor = nomesValores[i + 1] });
            return complemento;
        }

        /// <summary>
        /// Motive code 2 is expected as "02" and 8 as "99" in cMotivo.
        /// </summary>
        [Theory]
        [InlineData("2", "02")]
        [InlineData("8", "99")]
        public void Substituicao_ChaveMotivoEDescricaoDoComplemento(string codMotivo, string cMotivo)
        {
            BeltaroEnviarLoteRpsEnvio lote = Lote("lote1.xml");
            tcIdentificacaoRps rps = Rps(lote).Rps.IdentificacaoRps;
            // Setting RpsSubstituido is what makes the DPS carry a subst group. The
            // chNFSubstituida complement supplies its 50-character key, because the substituted
            // RPS alone does not give one.
            Rps(lote).Rps.RpsSubstituido = new tcIdentificacaoRps { Numero = "90", Serie = "A", Tipo = 1 };
            string chave = new string('4', 50);
            lote.ComplementosRps = new[] { Complemento(rps, "chNFSubstituida", chave, "codMotivoSubst", codMotivo, "motivoSubst", "Valor errado") };

            XElement dps = DpsEmitida(lote);

            Assert.Equal(chave, Campo(dps, "subst/chSubstda"));
            Assert.Equal(cMotivo, Campo(dps, "subst/cMotivo"));
            Assert.Equal("Valor errado", Campo(dps, "subst/xMotivo"));
        }

        [Fact]
        public void Intermediario_IdentificadoNaDpsComHoraDeEmissaoEm24Horas()
        {
            XElement dps = DpsEmitida(Lote("lote1.xml"));

            Assert.Equal("12345678909", Campo(dps, "interm/CPF"));
            Assert.Equal("Intermediario da Silva", Campo(dps, "interm/xNome"));
            // The hour is expected as 15, not 03, with the date and time taken from lote1.xml.
            Assert.StartsWith("2026-12-10T15:30:00", Campo(dps, "dhEmi"));
        }

        [Fact]
        public void IbsCbs_DestinatarioSoComIndDest1EDocumentos()
        {
            XElement ibsCbs = DpsEmitida(Lote("lote1.xml")).Element(NFSE + "IBSCBS");

            Assert.Equal("77888999000155", Campo(ibsCbs, "dest/CNPJ"));
            Assert.Equal("4205407", Campo(ibsCbs, "dest/end/endNac/cMun"));
            Assert.Equal("555", Campo(ibsCbs, "valores/gReeRepRes/documentos/docOutro/nDoc"));
            Assert.Equal("120.00", Campo(ibsCbs, "valores/gReeRepRes/documentos/vlrReeRepRes"));
            Assert.Equal("000001", Campo(ibsCbs, "valores/trib/gIBSCBS/cClassTrib"));

            BeltaroEnviarLoteRpsEnvio semDestinatario = Lote("lote1.xml");
            // With indDest 0 the IBSCBS group must omit dest, although the same example file
            // produces one when left as it is.
            Rps(semDestinatario).IBSCBS.indDest = "0";
            Assert.Null(DpsEmitida(semDestinatario).Element(NFSE + "IBSCBS").Element(NFSE + "dest"));
        }
    }
}
