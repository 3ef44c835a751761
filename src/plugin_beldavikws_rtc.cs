/*
 * Bridges the nfsetipos request types to a national-layout SOAP service. The query entry points
 * find an access key, build a signed consultation, post it and turn the reply into nfse.xsd-style
 * response strings. The conversion methods map RPS data into TCNFSe, TCDPS, cancellation event and
 * IBS/CBS objects. Queries share plain-text control files in the relative folder controle, whose
 * lines are numero|serie, access key, issue date and an optional note number; DPS conversion
 * writes Id files under lotes. Transmite wraps each payload in a SOAP envelope and sets
 * process-wide TLS settings, and ConteudoReturn_Status unwraps the return element and its Status,
 * which picks the success or error answer.
 */
using Funcoes;
using nfse_beldavikws_rtc_NFSe_v1_00;

using nfsecomum;
using nfsetipos;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace plugins
{
    public partial class plugin_beldavikws_rtc : IPluginSolucao
    {
        /// <summary>
        /// Versao hands this short value to the host, while the longer VERSAO text is appended to
        /// each entry-point log line, so the log shows which plugin build handled a call.
        /// </summary>
        private const string VERSAONOVA = "8";
        private const string VERSAO = "v8 10/06/2026";
        /// <summary>
        /// CarregaId looks up infNFSe through the nfse prefix bound to this namespace; a returned
        /// document whose infNFSe sits in another namespace is not found, and the lookup then
        /// fails.
        /// </summary>
        private const string NAMESPACE = "http://www.sped.fazenda.gov.br/nfse"; 

        /// <summary>
        /// The caller's value is overwritten through the ref parameter, whatever it held before.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Both environments receive the same address, so the production or homologation choice
        /// made by the host does not change where requests go.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://servicos.MUNICIPIO.UF.gov.br/tbw/services/NotaFiscalNacional";
            homologacao = "https://servicos.MUNICIPIO.UF.gov.br/tbw/services/NotaFiscalNacional";
        }

        /// <summary>
        /// Transmite installs this as the process-wide server certificate callback. It logs the
        /// certificate subject and accepts the connection only when the platform reported no SSL
        /// policy errors, so any chain, name or missing-certificate error makes the request fail
        /// with a WebException.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }


        /// <summary>
        /// Logs the call and sets resposta to whatever nfsecomum.Rotinas.OperacaoNaoImplementada
        /// returns for this operation; no request is built or sent here.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_beldavikws_rtc BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Queries a note by sending the trimmed protocol number as the access key, together with
        /// the trimmed provider CPF/CNPJ. Signing and transmitting happen before the try block, so
        /// exceptions from them propagate to the caller, while parsing failures afterwards become
        /// an E99 answer.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_beldavikws_rtc BeltaroConsultarLoteRps " + VERSAO);
            // Cria XML consulta

            string xmlConsultaAssinado = MontaXmlConsultaNFeAssinado(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item.Trim(),
                      envio.ConsultarLoteRpsEnvio.Protocolo.Trim(), certificado);

            // Consulta XML NFE
            string respConsultarNFE = RealizaConsultaNFe(url, xmlConsultaAssinado, certificado);

            // A missing return, XML, nNFSe, nDPS, dhProc or MensagemErro element surfaces in here
            // as an exception and is turned into the E99 response of the catch.
            try
            {
                //Retorna Tag Return
                string status = "";
                string chaveAcesso = "";
                XmlDocument conteudoReturn = ConteudoReturn_Status(respConsultarNFE, ref status);

                // Only the exact text PROCESSADO_COM_SUCESSO yields a note. Any other non-empty
                // status is answered as a service error, and an empty status leaves resposta as
                // the caller passed it.
                switch (status)
                {
                    case "PROCESSADO_COM_SUCESSO":
                        {
                            // The XML element carries the issued NFS-e as escaped text; HtmlDecode
                            // turns entity references such as &lt; back into markup, then
                            // CarregaId reads the infNFSe Id and the NFS prefix is removed to
                            // leave the bare access key.
                            string xml = conteudoReturn.GetElementsByTagName("XML")[0].InnerText;
                            string xmlFinal = WebUtility.HtmlDecode(xml);

                            //Chave de Acesso
                            chaveAcesso = CarregaId(xmlFinal).Replace("NFS", "");

                            XmlDocument conteudoXmlFinal = new XmlDocument();
                            // With no resolver set, DTD and external entity references inside the
                            // returned document are not fetched while it is parsed.
                            conteudoXmlFinal.XmlResolver = null;
                            conteudoXmlFinal.LoadXml(xmlFinal);

                            // GetElementsByTagName matches the element's qualified name, so an
                            // unprefixed nNFSe is found whatever its default namespace. Only the
                            // first match of each list is used below, and an absent element makes
                            // the indexed access throw into the catch.
                            XmlNodeList nNFSeRetorno = conteudoXmlFinal.GetElementsByTagName("nNFSe");
                            XmlNodeList tagNdps = conteudoXmlFinal.GetElementsByTagName("nDPS");
                            XmlNodeList dhProc = conteudoXmlFinal.GetElementsByTagName("dhProc");

                            // The three values are logged before they are spliced into the answer,
                            // so the log shows what the service returned even if building the
                            // answer fails.
                            ImprimeCampo(nNFSeRetorno, "nNFSe");
                            ImprimeCampo(tagNdps, "nDPS");
                            ImprimeCampo(dhProc, "dhProc");

                            // The answer is assembled by concatenation with Situacao 4. Values
                            // from the returned document go in as they are; dhProc fills the issue
                            // date, RPS date and competence; Tipo, Status and
                            // OptanteSimplesNacional are fixed at 1; the series comes from the
                            // controle file via CarregaSerie; FunGenericas appends the full NFS-e
                            // XML and the key tag.
                            resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                   "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                   "<Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + nNFSeRetorno[0].InnerText + "</Numero>" +
                                   "<CodigoVerificacao>" + chaveAcesso + "</CodigoVerificacao>" +
                                   "<DataEmissao>" + dhProc[0].InnerText + "</DataEmissao>" +
                              "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + tagNdps[0].InnerText + "</Numero>" +
                                   "<Serie>" + CarregaSerie(envio) + "</Serie>" +
                                   "<Tipo>1</Tipo></IdentificacaoRps>" +
                                   "<DataEmissao>" + dhProc[0].InnerText + "</DataEmissao><Status>1</Status></Rps>" +
                                   "<Competencia>" + dhProc[0].InnerText + "</Competencia>" +
                                   "<OptanteSimplesNacional>1</OptanteSimplesNacional></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>" +
                                   FunGenericas.MontaTagNfseXml(xmlFinal) + FunGenericas.MontaTagChaveNfse(chaveAcesso) + "</InfNfse></Nfse></CompNfse>" +
                                   "</ListaNfse></ConsultarLoteRpsResposta>";

                            break;
                        }

                    default:
                        {
                            // An empty status means ConteudoReturn_Status found no Status element;
                            // in that case neither branch writes resposta.
                            if (!string.IsNullOrEmpty(status))
                            {
                                // The first MensagemErro element of the unwrapped return document
                                // becomes the message, reported under code E90 with Situacao 3.
                                XmlNodeList MsgErro = conteudoReturn.GetElementsByTagName("MensagemErro");
                                ImprimeCampo(MsgErro, "MensagemErro");

                                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                    "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                    "<Situacao>3</Situacao>" +
                                    "<ListaMensagemRetorno><MensagemRetorno><Codigo>E90</Codigo><Mensagem>" + MsgErro[0].InnerText +
                                    "</Mensagem><Correcao>Verifique se a chave [ " + chaveAcesso + " ] de acesso utilizada na pesquisa esta correta</Correcao>" +
                                    "</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";

                            }
                        }
                        break;
                }

            }
            catch (Exception ex)
            {
                // Any exception raised inside the try, such as a missing element or malformed
                // embedded XML, is answered as E99 with the exception message and Situacao 3.
                Log.WriteLine("Erro BeltaroConsultarLoteRps" + ex.Message);
                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                    "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                    "<Situacao>3</Situacao>" +
                                    "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message +
                                    "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";

            }

        }

        /// <summary>
        /// Looks up the access key by RPS. The controle file name is the CPF/CNPJ, RPS number and
        /// series joined by dots, with trailing spaces removed from number and series; provider
        /// 123, RPS 45 and series A give the file 123.45.A.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_beldavikws_rtc BeltaroConsultarNfseRps " + VERSAO);
            string chaveAcessoControle = "";
            string numeroRps = "";
            string serieRps = "";

            string chave = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." +
                        envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero.TrimEnd() + "." +
                        envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie.TrimEnd();

            // CarregaDados fills chaveAcessoControle only when the file exists and reads cleanly;
            // otherwise it stays empty and the consultation is still signed and sent with that
            // empty key.
            CarregaDados(chave, ref chaveAcessoControle, ref numeroRps, ref serieRps);

            // Cria XML consulta

            string xmlConsultaAssinado = MontaXmlConsultaNFeAssinado(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, chaveAcessoControle, certificado);

            // Consulta XML NFE
            string respConsultarNFE = RealizaConsultaNFe(url, xmlConsultaAssinado, certificado);

            // Same parsing flow as BeltaroConsultarLoteRps, except that the RPS number and series
            // in the answer are echoed from the request rather than read from the returned
            // document.
            try
            {
                //Retorna Tag Return
                string status = "";
                string chaveAcesso = "";
                XmlDocument conteudoReturn = ConteudoReturn_Status(respConsultarNFE, ref status);

                switch (status)
                {
                    case "PROCESSADO_COM_SUCESSO":
                        {
                            string xml = conteudoReturn.GetElementsByTagName("XML")[0].InnerText;
                            string xmlFinal = WebUtility.HtmlDecode(xml);
                            //Chave de Acesso
                            chaveAcesso = CarregaId(xmlFinal).Replace("NFS", "");

                            XmlDocument conteudoXmlFinal = new XmlDocument();
                            conteudoXmlFinal.XmlResolver = null;
                            conteudoXmlFinal.LoadXml(xmlFinal);

                            XmlNodeList nNFSeRetorno = conteudoXmlFinal.GetElementsByTagName("nNFSe");
                            XmlNodeList tagNdps = conteudoXmlFinal.GetElementsByTagName("nDPS");
                            XmlNodeList dhProc = conteudoXmlFinal.GetElementsByTagName("dhProc");

                            ImprimeCampo(nNFSeRetorno, "nNFSe");
                            ImprimeCampo(tagNdps, "nDPS");
                            ImprimeCampo(dhProc, "dhProc");

                            // Unlike the lot query there is no Situacao element and no ListaNfse
                            // wrapper; CompNfse sits directly under the answer root.
                            resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                   "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                   "<CompNfse><Nfse><InfNfse><Numero>" + nNFSeRetorno[0].InnerText + "</Numero>" +
                                   "<CodigoVerificacao>" + chaveAcesso + "</CodigoVerificacao><DataEmissao>" +
                                   dhProc[0].InnerText + "</DataEmissao>" +
                                   "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" +
                                   envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "</Numero>" +
                                   "<Serie>" + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + "</Serie>" +
                                   "<Tipo>1</Tipo></IdentificacaoRps>" +
                                   "<DataEmissao>" + dhProc[0].InnerText + "</DataEmissao><Status>1</Status></Rps>" +
                                   "<Competencia>" + dhProc[0].InnerText + "</Competencia>" +
                                   "<OptanteSimplesNacional>1</OptanteSimplesNacional>" +
                                   "</InfDeclaracaoPrestacaoServico>" +
                                   "</DeclaracaoPrestacaoServico>" +
                                   FunGenericas.MontaTagNfseXml(xmlFinal) + FunGenericas.MontaTagChaveNfse(chaveAcesso) +
                                   "</InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";

                            break;
                        }

                    default:
                        {
                            // An empty status leaves resposta unchanged, although it is still
                            // written to the log at the end of the method.
                            if (!string.IsNullOrEmpty(status))
                            {
                                XmlNodeList MsgErro = conteudoReturn.GetElementsByTagName("MensagemErro");
                                ImprimeCampo(MsgErro, "MensagemErro");
                                resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                    "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                    "<ListaMensagemRetorno><MensagemRetorno><Codigo>E90</Codigo><Mensagem>" +
                                    MsgErro[0].InnerText + "</Mensagem>" +
                                    "<Correcao>Verifique se a chave de acesso [ " + chaveAcesso + " ] utilizada na pesquisa esta correta</Correcao>" +
                                    "</MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                            }
                        }
                        break;
                }

            }
            catch (Exception ex)
            {
                // Failures in parsing are answered as E99 under the ConsultarNfseRpsResposta root.
                Log.WriteLine("Erro BeltaroConsultarLoteRps" + ex.Message);
                resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                    "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                    "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message +
                                    "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";

            }

            // Runs on every path out of the try, including the one where resposta was left as
            // received.
            Log.WriteLine("RESPOSTA \n" + resposta);
        }

        /// <summary>
        /// Resolves the note from the range's final number only, finds the controle file named
        /// CPF/CNPJ.number, and queries with the access key stored in that file.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_beldavikws_rtc BeltaroConsultarNfse " + VERSAO);

            string numeroNota = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
            // Numbers longer than 10 characters lose their first 4 characters and are parsed to
            // drop leading zeros, so 123400000567 becomes 567. This runs outside any try, so a
            // non-numeric remainder makes long.Parse throw out of this method.
            if (envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal.Length > 10)
            {
                numeroNota = numeroNota.Substring(4); //Remove os 4 primeiros números
                numeroNota = long.Parse(numeroNota).ToString(); //Remove o 0 à esquerda
            }

            // The file for this CPF/CNPJ.number pair must already exist in controle; ObterDados
            // reads it and reports whether every line was read.
            string chave = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + numeroNota;

            string numeroRps = "";
            string serieRps = "";
            string chaveAcesso = "";
            string dataEmissao = "";
            string nNFSe = "";

            // When the file is missing or unreadable the service is not contacted; the E99 answer
            // names the key and the folder where the file is expected.
            if (!ObterDados(chave, ref numeroRps, ref serieRps, ref chaveAcesso, ref dataEmissao, ref nNFSe))
            {
                resposta =
                      "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                      "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Arquivo [ " + chave + " ] não encontrado na pasta controle...!</Mensagem>" +
                      "<Correcao>Confira se o arquivo foi salvo na pasta controle em C: > Inetpub> Services > IntegradorNFSe > bin > controle.</Correcao>" +
                      "</MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }

            else
            {
                // Cria XML consulta
                string xmlConsultaAssinado = MontaXmlConsultaNFeAssinado(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, chaveAcesso, certificado);

                // Consulta XML NFE
                string respConsultarNFE = RealizaConsultaNFe(url, xmlConsultaAssinado, certificado);

                // From here the flow matches the other queries, but the RPS number and series in
                // the answer come from the control file read above.
                try
                {
                    //Retorna Tag Return
                    string status = "";
                    // chaveAcesso2 holds the key read back from the returned NFS-e, kept apart
                    // from the stored chaveAcesso that was sent in the consultation.
                    string chaveAcesso2 = "";
                    XmlDocument conteudoReturn = ConteudoReturn_Status(respConsultarNFE, ref status);

                    switch (status)
                    {
                        case "PROCESSADO_COM_SUCESSO":
                            {
                                string xml = conteudoReturn.GetElementsByTagName("XML")[0].InnerText;
                                string xmlFinal = WebUtility.HtmlDecode(xml);
                                //Chave de Acesso
                                chaveAcesso2 = CarregaId(xmlFinal).Replace("NFS", "");

                                XmlDocument conteudoXmlFinal = new XmlDocument();
                                conteudoXmlFinal.XmlResolver = null;
                                conteudoXmlFinal.LoadXml(xmlFinal);

                                XmlNodeList nNFSeRetorno = conteudoXmlFinal.GetElementsByTagName("nNFSe");
                                XmlNodeList tagNdps = conteudoXmlFinal.GetElementsByTagName("nDPS");
                                XmlNodeList dhProc = conteudoXmlFinal.GetElementsByTagName("dhProc");

                                ImprimeCampo(nNFSeRetorno, "nNFSe");
                                ImprimeCampo(tagNdps, "nDPS");
                                ImprimeCampo(dhProc, "dhProc");

                                // Here ListaNfse wraps CompNfse, and, unlike the lot answer, there
                                // is no Situacao element.
                                resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                       "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                       "<ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + nNFSeRetorno[0].InnerText + "</Numero>" +
                                       "<CodigoVerificacao>" + chaveAcesso2 + "</CodigoVerificacao><DataEmissao>" +
                                       dhProc[0].InnerText + "</DataEmissao>" +
                                       "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" +
                                       numeroRps + "</Numero><Serie>" + serieRps + "</Serie>" +
                                       "<Tipo>1</Tipo></IdentificacaoRps>" +
                                       "<DataEmissao>" + dhProc[0].InnerText + "</DataEmissao><Status>1</Status></Rps>" +
                                       "<Competencia>" + dhProc[0].InnerText + "</Competencia>" +
                                       "<OptanteSimplesNacional>1</OptanteSimplesNacional></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>" +
                                       FunGenericas.MontaTagNfseXml(xmlFinal) + FunGenericas.MontaTagChaveNfse(chaveAcesso2) +
                                       "</InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";

                                break;
                            }

                        default:
                            {
                                // An empty status leaves resposta as the caller passed it.
                                if (!string.IsNullOrEmpty(status))
                                {
                                    XmlNodeList MsgErro = conteudoReturn.GetElementsByTagName("MensagemErro");
                                    ImprimeCampo(MsgErro, "MensagemErro");
                                    resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                                "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                                "<ListaMensagemRetorno><MensagemRetorno><Codigo>E90</Codigo><Mensagem>" +
                                                MsgErro[0].InnerText + "</Mensagem>" +
                                                "<Correcao>Verifique se a chave de acesso [ " + chaveAcesso2 + " ] utilizada na pesquisa esta correta</Correcao>" +
                                                "</MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";

                                }
                            }
                            break;
                    }

                }
                catch (Exception ex)
                {
                    // Parsing failures end up here as E99; exceptions from signing or transmitting
                    // above the try propagate to the caller instead.
                    Log.WriteLine("Erro BeltaroConsultarLoteRps" + ex.Message);
                    resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                        "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                        "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message +
                                        "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";

                }
            }
        }

        /// <summary>
        /// Posts the signed XML through Transmite with the Consultar operation, so the SOAP body
        /// element becomes NotaFiscalNacionalConsultar.
        /// </summary>
        private static string RealizaConsultaNFe(string url, string xmlEnvio, X509Certificate2 certificado)
        {
            // Consulta XML NFE
            string respPref = Transmite(url, certificado, "POST", xmlEnvio, "Consultar");

            // The entity-decoded copy is only for a readable log; the raw response is returned so
            // ConteudoReturn_Status can parse it as XML and let InnerText unescape the return
            // content.
            string respPrefFinal = respPref.Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"");

            Log.WriteLine("RESPOSTA TRANSMITE PREFEITURA:\n" + respPrefFinal);

            return respPref;
        }



        //Responsáveis por CONSULTAR
        private static void CarregaDados(string chave, ref string chaveAcesso, ref string numeroRps, ref string serieRps)
        {
            // Control files are looked up in a folder named controle relative to the process
            // working directory, using backslash separators, one file per key.
            string pathArquivoControle = "controle";
            Log.WriteLine("Procurando arquivo: " + pathArquivoControle + "\\" + chave);
            if (File.Exists(pathArquivoControle + "\\" + chave))
            {
                try
                {
                    using StreamReader arq = new StreamReader(pathArquivoControle + "\\" + chave);
                    string rpsSerie = arq.ReadLine();
                    string[] partesRpsSerie = rpsSerie.Split('|');
                    // Only the key and the RPS parts leave this method; the date and note-number
                    // lines are read just to walk through the file.
                    chaveAcesso = arq.ReadLine();
                    string dataEmissao = arq.ReadLine();
                    string nNFSe = VerificaRetornanNFSe(arq, chaveAcesso);
                    arq.Close();

                    // Split always gives at least one part, so numeroRps is set even from a line
                    // without a pipe; then the index 1 access throws, leaving serieRps unchanged
                    // while chaveAcesso has already been filled.
                    numeroRps = partesRpsSerie[0];
                    serieRps = partesRpsSerie[1];

                    Log.WriteLine("Chave acesso: " + chaveAcesso);
                }

                catch (Exception ex)
                {
                    // Read errors are only logged; each ref value keeps whatever had been assigned
                    // before the failure, and an empty first line throws before any of them is
                    // set.
                    Log.WriteLine("Erro em CarregaDados: " + ex.Message);
                }
            }
            else
            {
                Log.WriteLine("Arquivo não encontrado!");
            }
        }

        /// <summary>
        /// Applies the same shortening as BeltaroConsultarNfse but guarded: 123400000567 gives 567
        /// and a value of 10 characters or fewer comes back unchanged. Because numero is reassigned
        /// before long.Parse, a failed parse returns the text without its first 4 characters.
        /// </summary>
        public string VerificaRetornaNumeroNota(string numeroNota)
        {
            string numero = numeroNota;
            try
            {
                if (numeroNota.Length > 10)
                {
                    numero = numeroNota.Substring(4); //Remove os 4 primeiros números
                    numero = long.Parse(numero).ToString(); //Remove o 0 à esquerda
                }
                return numero;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Erro em 'VerificaRetornaNumeroNota': " + ex.Message);
                return numero;
            }
        }

        /// <summary>
        /// Descendants with a plain string matches local names in no namespace. When nothing
        /// matches, FirstOrDefault yields null, reading Value throws, and the catch turns that into
        /// an empty string.
        /// </summary>
        public static string BuscaConteudo(XDocument docRetorno, string campo)
        {
            try
            {
                string valor = docRetorno.Descendants(campo).FirstOrDefault().Value;
                Log.WriteLine(campo + " encontrado com valor: " + valor);
                return valor;
            }
            catch (Exception ex)
            {
                Log.WriteLine(campo + " não encontrado no xml");
                Log.WriteLine("Erro em 'BuscaConteudo': " + ex.Message);
                return "";
            }
        }

        //Responsáveis por CONSULTAR
        public static bool ObterDados(string chave, ref string numero, ref string serie, ref string chaveAcesso, ref string dataEmissao, ref string nNFSe)
        {

            // Reads the same controle layout as CarregaDados but also returns the issue date and
            // note number, and the result tells the caller whether the whole file was read.
            Log.WriteLine("Procurando arquivo: controle\\" + chave);
            if (File.Exists("controle\\" + chave))
            {
                Log.WriteLine("Encontrado arquivo: controle\\" + chave);
                try
                {
                    using StreamReader arq = new StreamReader("controle\\" + chave);
                    string rpsSerie = arq.ReadLine();
                    string[] partesRpsSerie = rpsSerie.Split('|');
                    chaveAcesso = arq.ReadLine();
                    dataEmissao = arq.ReadLine();
                    // The fourth line is optional; VerificaRetornanNFSe falls back to digits taken
                    // from the access key when it is absent or empty.
                    nNFSe = VerificaRetornanNFSe(arq, chaveAcesso);

                    numero = partesRpsSerie[0];
                    serie = partesRpsSerie[1];
                    // true is returned only after numero and serie are both set. On an exception
                    // earlier the ref values stay partly filled and false is returned, just as for
                    // a missing file.
                    return true;
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Erro em 'ObterDados': " + ex.Message);
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Builds a cancellation event for the given access key. dest.infEvento holds pedRegEvento,
        /// which holds infPedReg; the sequence and request numbers are fixed at 1, the processing
        /// and event times are both the current local time, and the reason is fixed.
        /// </summary>
        public nfse_beldavikws_rtc_Evento.V1_00.TCEvento ConverteCancelarEventoEnvio(BeltaroCancelarNfseEnvio orig, string ChaveAcesso)
        {


            nfse_beldavikws_rtc_Evento.V1_00.TCEvento dest = new nfse_beldavikws_rtc_Evento.V1_00.TCEvento();
            nfse_beldavikws_rtc_Evento.V1_00.TCInfEvento info = new nfse_beldavikws_rtc_Evento.V1_00.TCInfEvento();
            nfse_beldavikws_rtc_Evento.V1_00.TCPedRegEvt regEvento = new nfse_beldavikws_rtc_Evento.V1_00.TCPedRegEvt();
            nfse_beldavikws_rtc_Evento.V1_00.TCInfPedReg infPedReg = new nfse_beldavikws_rtc_Evento.V1_00.TCInfPedReg();

            dest.versao = "1.00";

            // zzz gives the local UTC offset, such as -03:00, which is appended so the timestamp
            // carries its zone.
            string strTimeZone = DateTime.Now.ToString("zzz");

            info.ambGer = nfse_beldavikws_rtc_Evento.V1_00.TSAmbGeradorEvt.Item1;
            info.verAplic = "1";
            info.nSeqEvento = "1";
            info.dhProc = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + strTimeZone;
            // The note number goes through VerificaRetornaNumeroNota, so a number longer than 10
            // characters is shortened by 4 and stripped of leading zeros.
            info.nDFe = VerificaRetornaNumeroNota(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

            // Both identifiers embed the access key and the same fixed suffix; they differ only in
            // the EVT and PRE prefixes.
            info.Id = "EVT" + ChaveAcesso + "101101001";

            infPedReg.Id = "PRE" + ChaveAcesso + "101101001";


            regEvento.versao = "1.00";

            // Ambiente p selects the enum value with underlying 0; anything else, an upper-case P
            // included, selects underlying 1.
            infPedReg.tpAmb = (nfse_beldavikws_rtc_Evento.V1_00.TSTipoAmbiente)(orig.Ambiente == "p" ? 0 : 1);
            infPedReg.verAplic = "1";
            infPedReg.dhEvento = info.dhProc;
            // CNPJ maps to the choice member with underlying value 0 and any other document kind
            // to 1; the CPF/CNPJ text itself is copied unchanged.
            infPedReg.ItemElementName = (nfse_beldavikws_rtc_Evento.V1_00.ItemChoiceType)(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? 0 : 1);
            infPedReg.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            infPedReg.chNFSe = ChaveAcesso;
            infPedReg.nPedRegEvento = "1";
            // Reason code Item9 and the description text are the same for every cancellation built
            // here.
            infPedReg.Item1 = new nfse_beldavikws_rtc_Evento.V1_00.TE101101() { xDesc = nfse_beldavikws_rtc_Evento.V1_00.TE101101XDesc.CancelamentodeNFSe, cMotivo = nfse_beldavikws_rtc_Evento.V1_00.TSCodJustCanc.Item9, xMotivo = "CANCELAMENTO DA NOTA NFS-e" };


            // The nesting is wired last: infPedReg into regEvento, regEvento into info, info into
            // dest.
            regEvento.infPedReg = infPedReg;
            info.pedRegEvento = regEvento;

            dest.infEvento = info;

            return dest;
        }

        private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            return "";
        }

        /// <summary>
        /// Builds an unsigned consultation document with the CNPJ and access key inserted as given,
        /// elements separated by newlines, plus an empty DPS element.
        /// </summary>
        private static string ConverteConsultarNfe(string cnpj, string ChaveAcesso)
        {
            string dest = "<ConsultarNFE>" +
            "\n<consul>" +
               "\n<CNPJ>" + cnpj + "</CNPJ>" +
             "\n</consul>" +
             "\n<chaveAcesso>" + ChaveAcesso + "</chaveAcesso>" +
             "\n<DPS/>" +
          "\n</ConsultarNFE>";
            return dest;
        }


        /// <summary>
        /// Each pass of the loop writes into the same infNFSe, so for a batch of several RPS the
        /// returned NFS-e carries the last one's values. With QuantidadeRps 0 the loop never runs,
        /// and dest holds an empty infNFSe with no versao.
        /// </summary>
        private TCNFSe ConverteEnviarLoteRpsEnvio_NFSe(BeltaroEnviarLoteRpsEnvio envio, EnviarLoteRpsEnvio orig)
        {
            Log.WriteLine("inicio ConverteEnviarLoteRpsEnvio_NFSe");
            TCNFSe dest = new TCNFSe();
            TCInfNFSe infNFSe = new TCInfNFSe();

            for (int i = 0; i < orig.LoteRps.QuantidadeRps; i++)
            {
                dest.versao = "1.00";
                // tpinsc starts at 1 and becomes 2 for a CNPJ provider; it supplies one digit of
                // the Id built below.
                string tpinsc = "1";
                string strTimeZone = DateTime.Now.ToString("zzz");
                tcInfDeclaracaoPrestacaoServico declaracaoOrig = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                infNFSe.xLocEmi = envio.ComplementoLote.NomeMunicipioPrestador;
                infNFSe.cLocIncid = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio.ToString();
                infNFSe.xLocPrestacao = envio.ComplementoLote.NomeMunicipioPrestador;
                // nNFSe is fixed at 0, which becomes thirteen zeros once padded into the Id.
                infNFSe.nNFSe = "0";
                infNFSe.nDFSe = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                infNFSe.xLocIncid = envio.ComplementoLote.NomeMunicipioPrestador;
                infNFSe.xTribNac = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico;
                infNFSe.verAplic = "1";
                infNFSe.ambGer = TSAmbGeradorNFSe.Item1;
                infNFSe.tpEmis = TSTipoEmissao.Item1;
                infNFSe.cStat = TStat.Item100;
                // dhProc reuses the RPS issue date with the current local offset appended, rather
                // than the time of processing.
                infNFSe.dhProc = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-dd'T'HH:mm:ss") + strTimeZone;
                // Emitente
                TCEmitente emitente = new TCEmitente();
                // The cast relies on CNPJ being the choice member with underlying value 0, which
                // the check on the next line compares against to set tpinsc.
                emitente.ItemElementName = (nfse_beldavikws_rtc_NFSe_v1_00.ItemChoiceType)(declaracaoOrig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? 0 : 1);
                if (emitente.ItemElementName == nfse_beldavikws_rtc_NFSe_v1_00.ItemChoiceType.CNPJ)
                    tpinsc = "2";
                emitente.Item = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                emitente.IM = orig.LoteRps.InscricaoMunicipal;
                // Name, phone, email and address of the emitter all come from
                // ComplementoLote.DadosPrestador, not from the RPS itself.
                emitente.xNome = envio.ComplementoLote.DadosPrestador.RazaoSocial;
                emitente.fone = envio.ComplementoLote.DadosPrestador.Contato.Telefone;
                emitente.email = envio.ComplementoLote.DadosPrestador.Contato.Email;

                TCEnderecoEmitente enderecoEmitente = new TCEnderecoEmitente();
                enderecoEmitente.xLgr = envio.ComplementoLote.DadosPrestador.Endereco.Endereco;
                enderecoEmitente.nro = envio.ComplementoLote.DadosPrestador.Endereco.Numero;
                enderecoEmitente.xBairro = envio.ComplementoLote.DadosPrestador.Endereco.Bairro;
                enderecoEmitente.cMun = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio.ToString();
                // selecionaTuf_NFSe upper-cases the code and maps any code it does not list to TO.
                enderecoEmitente.UF = selecionaTuf_NFSe(envio.ComplementoLote.DadosPrestador.Endereco.Uf);
                enderecoEmitente.CEP = envio.ComplementoLote.DadosPrestador.Endereco.Cep;

                emitente.enderNac = enderecoEmitente;
                infNFSe.emit = emitente;

                //Valores
                TCValoresNFSe valores = new TCValoresNFSe();

                // decimal.ToString follows the current culture, so a comma decimal separator is
                // swapped for a dot; 1500,50 becomes 1500.50.
                valores.vBC = declaracaoOrig.Servico.Valores.ValorServicos.ToString().Replace(",", ".");
                valores.pAliqAplic = declaracaoOrig.Servico.Valores.Aliquota.ToString().Replace(",", ".");
                valores.vISSQN = declaracaoOrig.Servico.Valores.ValorIss.ToString().Replace(",", ".");
                infNFSe.valores = valores;

                String anoEmissao = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yy");
                String mesEmissao = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("MM");

                // Id layout: NFS, municipality code, a literal 1, tpinsc, the lot CPF/CNPJ padded
                // to 14, nNFSe padded to 13, two-digit year and month of the RPS date, the RPS
                // number padded to 9, and a literal 9. For CPF/CNPJ 123 and RPS 45 the padded
                // parts read 00000000000123, 0000000000000 and 000000045.
                infNFSe.Id = "NFS"
                             + infNFSe.cLocIncid + "1" + tpinsc + envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item.PadLeft(14, '0')
                             + infNFSe.nNFSe.PadLeft(13, '0') + anoEmissao + mesEmissao.PadLeft(2, '0') + infNFSe.nDFSe.PadLeft(9, '0') + "9";

                // The DPS conversion walks the whole batch again on every pass of this loop,
                // rewriting the lotes key file for each RPS each time.
                TCDPS DPS = ConverteEnviarLoteRpsEnvio_DPS(envio, orig);

                // vLiq is filled after the DPS conversion, from this RPS's declared amounts only,
                // with a comma separator swapped for a dot.
                valores.vLiq = RetornaValorLiquido(declaracaoOrig).Replace(",", ".");
                infNFSe.DPS = DPS;
            }

            dest.infNFSe = infNFSe;
            Log.WriteLine("Fim ConverteEnviarLoteRpsEnvio_NFSe 2 retornando return...");
            return dest;
        }

        /// <summary>
        /// Net value is the service value minus positive discounts, IR, other retentions, ISS when
        /// IssRetido is 1, and the federal retentions CalculavRetCsll selects by tpRetPisCofins.
        /// Example: 1000 services, 50 unconditional discount, 20 retained ISS, 15 IR and code 4
        /// with PIS 6.50 and COFINS 30 give 1000 - 50 - 20 - 15 - 36.50 = 878.50.
        /// </summary>
        private static string RetornaValorLiquido(tcInfDeclaracaoPrestacaoServico declaracaoOrig)
        {
            decimal ret_vCsll = CalculavRetCsll(declaracaoOrig.Servico);
            tcValoresDeclaracaoServico valores = declaracaoOrig.Servico.Valores;
            decimal vValorLiquidoNfse = 0;
            decimal descontoCondicionado = 0;
            decimal descontoIncondicionado = 0;
            decimal outrasRetencoes = 0;
            decimal issRetido = 0;
            decimal ValorIr = 0;
            decimal ValorCsll = 0;
            decimal valorServicos = valores.ValorServicos;

            // Zero or negative amounts are ignored, so only positive values reduce the result.
            if (valores.DescontoCondicionado > 0)
            {
                descontoCondicionado = valores.DescontoCondicionado;
            }

            if (valores.DescontoIncondicionado > 0)
            {
                descontoIncondicionado = valores.DescontoIncondicionado;
            }

            if (valores.ValorIr > 0)
            {
                ValorIr = valores.ValorIr;
            }

            if (valores.ValorCsll > 0)
            {
                ValorCsll = valores.ValorCsll;
            }

            // ISS counts only when it is positive and IssRetido is 1; any other IssRetido value
            // leaves it out of the subtraction.
            if (valores.ValorIss > 0 && declaracaoOrig.Servico.IssRetido == 1)
            {
                issRetido = valores.ValorIss;
            }

            if (valores.OutrasRetencoes > 0)
            {
                outrasRetencoes = valores.OutrasRetencoes;
            }

            // Nothing bounds the result, so deductions larger than the service value give a
            // negative figure such as -12.00.
            vValorLiquidoNfse = (valorServicos - descontoCondicionado - descontoIncondicionado - issRetido - ValorIr - ret_vCsll - outrasRetencoes);

            // #0.00 rounds to two decimals and uses the current culture's separator without
            // grouping; the caller replaces a comma with a dot.
            return vValorLiquidoNfse.ToString("#0.00");
        }

        /// <summary>
        /// Builds one TCDPS by looping over every RPS in the batch and overwriting the same infDPS,
        /// so the returned DPS reflects the last RPS while a lotes key file is written for each.
        /// Optional fields come from FunGenericas: a per-RPS complement value first, then the
        /// provider's configurator value, trimmed and upper-cased.
        /// </summary>
        private TCDPS ConverteEnviarLoteRpsEnvio_DPS(BeltaroEnviarLoteRpsEnvio envio, EnviarLoteRpsEnvio orig)
        {

            // Read once for the whole batch; the text sim in any letter case drops the provider's
            // municipal registration from the DPS.
            string naoEnviarInscricaoMunicipalPrestador = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "naoEnviarInscricaoMunicipalPrestador");

            // The valores, trib and totTrib objects allocated here are replaced by new ones inside
            // the loop.
            TCDPS dest = new TCDPS();
            dest.infDPS = new TCInfDPS();
            dest.infDPS.valores = new TCInfoValores();
            dest.infDPS.valores.trib = new TCInfoTributacao();
            dest.infDPS.valores.trib.totTrib = new TCTribTotal();

            dest.versao = "1.00";
            string strTimeZone = DateTime.Now.ToString("zzz");

            // Whole-hour part of the local UTC offset, for example -3, later added to the
            // competence date.
            int offset = DateTimeOffset.Now.Offset.Hours;
            for (int i = 0; i < orig.LoteRps.QuantidadeRps; i++)
            {
                tcInfRps infRps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                tcInfDeclaracaoPrestacaoServico declaracaoOrig = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                // Id layout: DPS, the provider municipality code, a literal 2, the RPS provider
                // CPF/CNPJ unpadded, the series padded to 5 and the number padded to 15; series 1
                // and number 42 become 00001 and 000000000000042.
                dest.infDPS.Id = "DPS" +
                          envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio +
                          "2" +
                          orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item +
                          orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie.PadLeft(5, '0') +
                          orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero.PadLeft(15, '0');

                // Storing the Id under number, series and type lets SelecionaChaveDPS read it back
                // for an RPS query.
                SalvaArquivoConsultaRps_ChaveDPS(dest.infDPS.Id, declaracaoOrig.Prestador.CpfCnpj.Item, infRps.IdentificacaoRps);

                dest.infDPS.tpAmb = TSTipoAmbiente.Item1;
                // The unquoted T is not a .NET format specifier, so it is copied literally between
                // the date and the time.
                dest.infDPS.dhEmi = declaracaoOrig.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + strTimeZone;

                string dtEmissao = declaracaoOrig.Rps.DataEmissao.ToString();
                Log.WriteLine("DataEmissao: " + dtEmissao);

                // dtEmissao uses the current culture's default format. When it shows 00:00:00
                // while dhEmi shows 12:00:00, every 12:00:00 inside dhEmi is replaced by 00:00:00.
                if (dtEmissao.Contains("00:00:00") && dest.infDPS.dhEmi.Contains("12:00:00"))
                {
                    Log.WriteLine("Antes - dest.infDPS.dhEmi: " + dest.infDPS.dhEmi);
                    dest.infDPS.dhEmi = dest.infDPS.dhEmi.Replace("12:00:00", "00:00:00");
                    Log.WriteLine("Depois - dest.infDPS.dhEmi: " + dest.infDPS.dhEmi);
                }

                dest.infDPS.verAplic = "1";
                dest.infDPS.serie = infRps.IdentificacaoRps.Serie;
                dest.infDPS.nDPS = infRps.IdentificacaoRps.Numero;
                // Adding the offset hours shifts the competence moment; with -3 a competence at
                // midnight lands at 21:00 of the day before, so dCompet shows the previous day.
                dest.infDPS.dCompet = declaracaoOrig.Competencia.AddHours(offset).ToString("yyyy-MM-dd");
                dest.infDPS.tpEmit = TSEmitenteDPS.Item1;
                dest.infDPS.cLocEmi = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio.ToString();

                //codMotivoSubst: Se preenchido, então chave NFSe de substituição (chaveSubstituta) deve ser preenchido também.			
                if (declaracaoOrig.Rps.RpsSubstituido != null)
                {
                    // A substitution group is emitted whenever the RPS names a replaced RPS. The
                    // key, the reason code and the reason text are each looked up per RPS first
                    // and then in the provider configuration, and key and text stay null when both
                    // lookups are empty.
                    dest.infDPS.subst = new TCSubstituicao();
                    dest.infDPS.subst.chSubstda = null;
                    dest.infDPS.subst.xMotivo = null;

                    // The per-RPS lookup is keyed by RPS number, series and the type converted to
                    // an integer.
                    string chNFSubstituida = FunGenericas.BuscaCampoComplementoRps(envio, "chNFSubstituida", infRps.IdentificacaoRps.Numero, infRps.IdentificacaoRps.Serie, Convert.ToInt32(infRps.IdentificacaoRps.Tipo));
                    if (String.IsNullOrEmpty(chNFSubstituida))
                        chNFSubstituida = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "chNFSubstituida").Trim().ToUpper();
                    if (!String.IsNullOrEmpty(chNFSubstituida))
                        dest.infDPS.subst.chSubstda = chNFSubstituida;

                    string codMotivoSubst = FunGenericas.BuscaCampoComplementoRps(envio, "codMotivoSubst", infRps.IdentificacaoRps.Numero, infRps.IdentificacaoRps.Serie, Convert.ToInt32(infRps.IdentificacaoRps.Tipo));
                    if (String.IsNullOrEmpty(codMotivoSubst))
                        codMotivoSubst = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "codMotivoSubst").Trim().ToUpper();
                    if (!String.IsNullOrEmpty(codMotivoSubst))
                    {
                        // Codes 1 to 5 map to Item01 through Item05 and any other non-empty text
                        // to Item99; an empty code leaves cMotivo at its default value.
                        switch (codMotivoSubst)
                        {
                            case "1":
                                {
                                    dest.infDPS.subst.cMotivo = TSCodJustSubst.Item01;
                                }
                                break;
                            case "2":
                                {
                                    dest.infDPS.subst.cMotivo = TSCodJustSubst.Item02;
                                }
                                break;
                            case "3":
                                {
                                    dest.infDPS.subst.cMotivo = TSCodJustSubst.Item03;
                                }
                                break;
                            case "4":
                                {
                                    dest.infDPS.subst.cMotivo = TSCodJustSubst.Item04;
                                }
                                break;
                            case "5":
                                {
                                    dest.infDPS.subst.cMotivo = TSCodJustSubst.Item05;
                                }
                                break;
                            default:
                                {
                                    dest.infDPS.subst.cMotivo = TSCodJustSubst.Item99;
                                }
                                break;
                        }
                    }


                    string motivoSubst = FunGenericas.BuscaCampoComplementoRps(envio, "motivoSubst", infRps.IdentificacaoRps.Numero, infRps.IdentificacaoRps.Serie, Convert.ToInt32(infRps.IdentificacaoRps.Tipo));
                    if (String.IsNullOrEmpty(motivoSubst))
                        motivoSubst = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "motivoSubst").Trim().ToUpper();
                    if (!String.IsNullOrEmpty(motivoSubst))
                        dest.infDPS.subst.xMotivo = motivoSubst;

                }

                // tpEmit was set to Item1 just above, so this branch applies: the provider is
                // identified by document, municipal registration and contacts, with no name and no
                // address.
                if (dest.infDPS.tpEmit == TSEmitenteDPS.Item1)
                {
                    dest.infDPS.prest = new TCInfoPrestador();
                    dest.infDPS.prest.Item = declaracaoOrig.Prestador.CpfCnpj.Item;
                    dest.infDPS.prest.ItemElementName = (ItemChoiceType1)(declaracaoOrig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? 0 : 1);
                    dest.infDPS.prest.CAEPF = null;
                    dest.infDPS.prest.IM = naoEnviarInscricaoMunicipalPrestador.ToLower() == "sim" ? null : declaracaoOrig.Prestador.InscricaoMunicipal;
                    dest.infDPS.prest.email = envio.ComplementoLote.DadosPrestador.Contato.Email;
                    dest.infDPS.prest.fone = envio.ComplementoLote.DadosPrestador.Contato.Telefone;
                    dest.infDPS.prest.end = null;
                }

                else
                {
                    // Other emitter types also carry the provider's name and a national address
                    // taken from ComplementoLote.
                    dest.infDPS.prest = new TCInfoPrestador();
                    dest.infDPS.prest.Item = declaracaoOrig.Prestador.CpfCnpj.Item;
                    dest.infDPS.prest.ItemElementName = (ItemChoiceType1)(declaracaoOrig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? 0 : 1);
                    dest.infDPS.prest.CAEPF = null;
                    dest.infDPS.prest.IM = naoEnviarInscricaoMunicipalPrestador.ToLower() == "sim" ? null : declaracaoOrig.Prestador.InscricaoMunicipal;
                    dest.infDPS.prest.xNome = envio.ComplementoLote.DadosPrestador.RazaoSocial;
                    dest.infDPS.prest.email = envio.ComplementoLote.DadosPrestador.Contato.Email;
                    dest.infDPS.prest.fone = envio.ComplementoLote.DadosPrestador.Contato.Telefone;

                    dest.infDPS.prest.end = new TCEndereco();
                    dest.infDPS.prest.end.xLgr = envio.ComplementoLote.DadosPrestador.Endereco.Endereco;
                    dest.infDPS.prest.end.nro = envio.ComplementoLote.DadosPrestador.Endereco.Numero;
                    dest.infDPS.prest.end.xCpl = envio.ComplementoLote.DadosPrestador.Endereco.Complemento;
                    dest.infDPS.prest.end.xBairro = envio.ComplementoLote.DadosPrestador.Endereco.Bairro;

                    TCEnderNac endereco = new TCEnderNac();
                    endereco.cMun = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio.ToString();
                    endereco.CEP = envio.ComplementoLote.DadosPrestador.Endereco.Cep;
                    dest.infDPS.prest.end.Item = endereco;
                }

                // The regApTribSN Specified flag starts false and becomes true only when opSimpNac
                // ends up 3.
                dest.infDPS.prest.regTrib = new TCRegTrib();
                dest.infDPS.prest.regTrib.regApTribSNSpecified = false;
                short opSimpNac = 0;

                // OptanteSimplesNacional 2 gives opSimpNac 1; otherwise special regime 5 gives 2,
                // and every other regime, 6 included, gives 3. This number later decides pAliq and
                // the tax totals.
                if (declaracaoOrig.OptanteSimplesNacional == 2)
                {
                    dest.infDPS.prest.regTrib.opSimpNac = TSOpSimpNac.Item1;
                    opSimpNac = 1;
                }
                else
                {
                    switch (declaracaoOrig.RegimeEspecialTributacao)
                    {
                        case 5:
                            dest.infDPS.prest.regTrib.opSimpNac = TSOpSimpNac.Item2;
                            opSimpNac = 2;
                            break;

                        case 6:
                            dest.infDPS.prest.regTrib.opSimpNac = TSOpSimpNac.Item3;
                            opSimpNac = 3;
                            break;
                        default:
                            dest.infDPS.prest.regTrib.opSimpNac = TSOpSimpNac.Item3;
                            opSimpNac = 3;
                            break;
                    }
                }

                if (opSimpNac == 3)
                    dest.infDPS.prest.regTrib.regApTribSNSpecified = true;

                // Configurator value 1, 2 or 3 picks the regime and anything else, empty included,
                // picks Item1. It is assigned in every case, but the XmlSerializer Specified
                // pattern writes it only when the flag above was set.
                string regApTribSN = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "regApTribSN").Trim().ToUpper();
                switch (regApTribSN)
                {
                    case "1":
                        dest.infDPS.prest.regTrib.regApTribSN = TSRegimeApuracaoSimpNac.Item1;
                        break;
                    case "2":
                        dest.infDPS.prest.regTrib.regApTribSN = TSRegimeApuracaoSimpNac.Item2;
                        break;
                    case "3":
                        dest.infDPS.prest.regTrib.regApTribSN = TSRegimeApuracaoSimpNac.Item3;
                        break;
                    default:
                        dest.infDPS.prest.regTrib.regApTribSN = TSRegimeApuracaoSimpNac.Item1;                        
                        break;
                }

                // Special regime codes are renumbered: 1 to Item3, 2 to Item2, 3 to Item6, 4 to
                // Item1, and 0, 5, 6 or any other code to Item0.
                switch (declaracaoOrig.RegimeEspecialTributacao)
                {
                    case 0:
                        dest.infDPS.prest.regTrib.regEspTrib = TSRegEspTrib.Item0;
                        break;
                    case 1:
                        dest.infDPS.prest.regTrib.regEspTrib = TSRegEspTrib.Item3;
                        break;
                    case 2:
                        dest.infDPS.prest.regTrib.regEspTrib = TSRegEspTrib.Item2;
                        break;
                    case 3:
                        dest.infDPS.prest.regTrib.regEspTrib = TSRegEspTrib.Item6;
                        break;
                    case 4:
                        dest.infDPS.prest.regTrib.regEspTrib = TSRegEspTrib.Item1;
                        break;
                    case 5://Microempresa Municipal
                        dest.infDPS.prest.regTrib.regEspTrib = TSRegEspTrib.Item0;
                        break;
                    case 6://Estimativa
                        dest.infDPS.prest.regTrib.regEspTrib = TSRegEspTrib.Item0;
                        break;
                    default:
                        dest.infDPS.prest.regTrib.regEspTrib = TSRegEspTrib.Item0;
                        break;
                }

                // The buyer's document kind uses the same rule as the provider: CNPJ becomes the
                // choice with underlying 0, anything else 1.
                dest.infDPS.toma = new TCInfoPessoa();
                dest.infDPS.toma.Item = declaracaoOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                dest.infDPS.toma.ItemElementName = (ItemChoiceType2)(declaracaoOrig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? 0 : 1);

                // CAEPF is set only when found in the RPS complement or, failing that, in the
                // provider configuration.
                string caepf_tomador = FunGenericas.BuscaCampoComplementoRps(envio, "CAEPF_Tomador", infRps.IdentificacaoRps.Numero, infRps.IdentificacaoRps.Serie, Convert.ToInt32(infRps.IdentificacaoRps.Tipo));
                if (String.IsNullOrEmpty(caepf_tomador))
                    caepf_tomador = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "CAEPF_Tomador").Trim().ToUpper();
                if (!String.IsNullOrEmpty(caepf_tomador))
                    dest.infDPS.toma.CAEPF = caepf_tomador;

                dest.infDPS.toma.IM = declaracaoOrig.Tomador.IdentificacaoTomador.InscricaoMunicipal;

                dest.infDPS.toma.xNome = declaracaoOrig.Tomador.RazaoSocial;
                dest.infDPS.toma.email = declaracaoOrig.Tomador.Contato.Email;
                dest.infDPS.toma.fone = declaracaoOrig.Tomador.Contato.Telefone;

                dest.infDPS.toma.end = new TCEndereco();

                // UF EX, compared case-sensitively, marks a foreign buyer whose document is resent
                // as NIF with a foreign address; any other UF gets a national address with
                // municipality code and CEP.
                if (!declaracaoOrig.Tomador.Endereco.Uf.Equals("EX"))
                {
                    dest.infDPS.toma.end.xLgr = declaracaoOrig.Tomador.Endereco.Endereco;
                    dest.infDPS.toma.end.nro = declaracaoOrig.Tomador.Endereco.Numero;
                    dest.infDPS.toma.end.xCpl = declaracaoOrig.Tomador.Endereco.Complemento;
                    dest.infDPS.toma.end.xBairro = declaracaoOrig.Tomador.Endereco.Bairro;

                    TCEnderNac endereco = new TCEnderNac();
                    endereco.cMun = declaracaoOrig.Tomador.Endereco.CodigoMunicipio.ToString();
                    endereco.CEP = declaracaoOrig.Tomador.Endereco.Cep;
                    dest.infDPS.toma.end.Item = endereco;
                }

                else
                {
                    // Postal code, city and region start as EXTERIOR and are replaced by per-RPS
                    // or configured values when either lookup finds one.
                    TCEnderExt enderecoExt = new TCEnderExt();
                    dest.infDPS.toma.Item = declaracaoOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    dest.infDPS.toma.ItemElementName = ItemChoiceType2.NIF;
                    enderecoExt.cPais = declaracaoOrig.Tomador.Endereco.CodigoPais.ToString();
                    enderecoExt.cEndPost = "EXTERIOR"; //campo obrigatório por isto tem que setar "EXTERIOR"
                    enderecoExt.xCidade = "EXTERIOR";
                    enderecoExt.xEstProvReg = "EXTERIOR";

                    string endPostExterior = FunGenericas.BuscaCampoComplementoRps(envio, "endPostExterior", infRps.IdentificacaoRps.Numero, infRps.IdentificacaoRps.Serie,
                        Convert.ToInt32(infRps.IdentificacaoRps.Tipo));
                    if (String.IsNullOrEmpty(endPostExterior))
                        endPostExterior = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "endPostExterior").Trim().ToUpper();
                    if (!String.IsNullOrEmpty(endPostExterior))
                        enderecoExt.cEndPost = endPostExterior;

                    string cidadeExterior = FunGenericas.BuscaCampoComplementoRps(envio, "cidadeExterior", infRps.IdentificacaoRps.Numero, infRps.IdentificacaoRps.Serie,
                        Convert.ToInt32(infRps.IdentificacaoRps.Tipo));
                    if (String.IsNullOrEmpty(cidadeExterior))
                        cidadeExterior = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "cidadeExterior").Trim().ToUpper();
                    if (!String.IsNullOrEmpty(cidadeExterior))
                        enderecoExt.xCidade = cidadeExterior;

                    string estProvExterior = FunGenericas.BuscaCampoComplementoRps(envio, "estProvExterior", infRps.IdentificacaoRps.Numero, infRps.IdentificacaoRps.Serie,
                        Convert.ToInt32(infRps.IdentificacaoRps.Tipo));
                    if (String.IsNullOrEmpty(estProvExterior))
                        estProvExterior = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "estProvExterior").Trim().ToUpper();
                    if (!String.IsNullOrEmpty(estProvExterior))
                        enderecoExt.xEstProvReg = estProvExterior;

                    dest.infDPS.toma.end.Item = enderecoExt;
                }

                // The intermediary gets document, registration and name; its address fields, phone
                // and email are set to null explicitly.
                if (declaracaoOrig.Intermediario != null)
                {
                    dest.infDPS.interm = new TCInfoPessoa();
                    dest.infDPS.interm.Item = declaracaoOrig.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item;
                    dest.infDPS.interm.ItemElementName = (ItemChoiceType2)(declaracaoOrig.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? 0 : 1);
                    dest.infDPS.interm.CAEPF = null;
                    dest.infDPS.interm.IM = declaracaoOrig.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal;
                    dest.infDPS.interm.xNome = declaracaoOrig.Intermediario.RazaoSocial;
                    dest.infDPS.interm.end = new TCEndereco();
                    dest.infDPS.interm.end.xLgr = null;
                    dest.infDPS.interm.end.nro = null;
                    dest.infDPS.interm.end.xCpl = null;
                    dest.infDPS.interm.end.xBairro = null;
                    dest.infDPS.interm.fone = null;
                    dest.infDPS.interm.email = null;

                }

                dest.infDPS.serv = new TCServ();
                dest.infDPS.serv.locPrest = new TCLocPrest();
                dest.infDPS.serv.locPrest.cLocPrestacao = declaracaoOrig.Servico.CodigoMunicipio.ToString();

                dest.infDPS.serv.cServ = new TCCServ();
                dest.infDPS.serv.cServ.cTribNac = declaracaoOrig.Servico.ItemListaServico;
                // The description is cut to its first 2000 characters, so a 2500-character text
                // loses its last 500.
                dest.infDPS.serv.cServ.xDescServ = declaracaoOrig.Servico.Discriminacao.Substring(0, Math.Min(2000, declaracaoOrig.Servico.Discriminacao.Length));

                // cNBS is set only when the RPS supplies a code.
                if (declaracaoOrig.Servico.CodigoNbs != null)
                    dest.infDPS.serv.cServ.cNBS = declaracaoOrig.Servico.CodigoNbs;

                // The contributor's internal code follows the usual lookup order and is left unset
                // when both sources are empty.
                string codIntContrib = FunGenericas.BuscaCampoComplementoRps(envio, "codIntContrib", infRps.IdentificacaoRps.Numero, infRps.IdentificacaoRps.Serie, Convert.ToInt32(infRps.IdentificacaoRps.Tipo));
                if (String.IsNullOrEmpty(codIntContrib))
                    codIntContrib = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "codIntContrib").Trim().ToUpper();
                if (!String.IsNullOrEmpty(codIntContrib))
                    dest.infDPS.serv.cServ.cIntContrib = codIntContrib;

                // These service groups are set to null, so none of them appears in the DPS.
                dest.infDPS.serv.comExt = null;
                dest.infDPS.serv.lsadppu = null;
                dest.infDPS.serv.obra = null;
                dest.infDPS.serv.atvEvento = null;
                dest.infDPS.serv.explRod = null;
                dest.infDPS.serv.infoCompl = null;
                // valores is recreated here, discarding the object allocated before the loop and
                // anything left from the previous RPS.
                dest.infDPS.valores = new TCInfoValores();
                dest.infDPS.valores.vServPrest = new TCVServPrest();
                // vReceb stays null for tpEmit Item1, the value assigned above; other emitter
                // types repeat the service value in it.
                if (dest.infDPS.tpEmit == TSEmitenteDPS.Item1)
                {
                    dest.infDPS.valores.vServPrest.vReceb = null;
                }
                else
                {
                    dest.infDPS.valores.vServPrest.vReceb = declaracaoOrig.Servico.Valores.ValorServicos.ToString().Replace(",", ".");
                }

                dest.infDPS.valores.vServPrest.vServ = declaracaoOrig.Servico.Valores.ValorServicos.ToString().Replace(",", ".");

                // The discount group appears only if at least one discount is positive, and each
                // field inside is null when its own amount is zero or negative.
                if (declaracaoOrig.Servico.Valores.DescontoIncondicionado > 0 || declaracaoOrig.Servico.Valores.DescontoCondicionado > 0)
                {
                    dest.infDPS.valores.vDescCondIncond = new TCVDescCondIncond();
                    dest.infDPS.valores.vDescCondIncond.vDescIncond = declaracaoOrig.Servico.Valores.DescontoIncondicionado <= 0 ? null : declaracaoOrig.Servico.Valores.DescontoIncondicionado.ToString().Replace(",", ".");
                    dest.infDPS.valores.vDescCondIncond.vDescCond = declaracaoOrig.Servico.Valores.DescontoCondicionado <= 0 ? null : declaracaoOrig.Servico.Valores.DescontoCondicionado.ToString().Replace(",", ".");
                }

                dest.infDPS.valores.vDedRed = null;

                dest.infDPS.valores.trib = new TCInfoTributacao();
                dest.infDPS.valores.trib.tribMun = new TCTribMunicipal();

                // Codes 2 and 3 share Item4; codes 6 and 7, and any others, leave tribISSQN at its
                // default.
                switch (declaracaoOrig.Servico.ExigibilidadeISS)
                {
                    case 1://Exigível
                        dest.infDPS.valores.trib.tribMun.tribISSQN = TSTribISSQN.Item1;
                        break;
                    case 2://NãoIncidência
                        dest.infDPS.valores.trib.tribMun.tribISSQN = TSTribISSQN.Item4;
                        break;
                    case 3://Isenção
                        dest.infDPS.valores.trib.tribMun.tribISSQN = TSTribISSQN.Item4;
                        break;
                    case 4://Exportação
                        dest.infDPS.valores.trib.tribMun.tribISSQN = TSTribISSQN.Item3;
                        break;
                    case 5://Imunidade
                        dest.infDPS.valores.trib.tribMun.tribISSQN = TSTribISSQN.Item2;
                        break;
                }

                dest.infDPS.valores.trib.tribMun.BM = null;

                // IssRetido 1 maps to Item2 and 2 to Item1; any other value leaves tpRetISSQN at
                // its default.
                switch (declaracaoOrig.Servico.IssRetido)
                {
                    case 1:
                        //Retido pelo tomador - Não pode emitir - Tomador se encarregar
                        dest.infDPS.valores.trib.tribMun.tpRetISSQN = TSTipoRetISSQN.Item2;
                        break;
                    case 2:
                        //Não retido
                        dest.infDPS.valores.trib.tribMun.tpRetISSQN = TSTipoRetISSQN.Item1;
                        break;
                }

                dest.infDPS.valores.trib.tribMun.pAliq = null;

                // The rate is sent only when opSimpNac is 3 and the retention type is Item2 or
                // Item3; in every other case pAliq stays null.
                if (opSimpNac == 3 && (dest.infDPS.valores.trib.tribMun.tpRetISSQN.Equals(TSTipoRetISSQN.Item2) ||
                                               dest.infDPS.valores.trib.tribMun.tpRetISSQN.Equals(TSTipoRetISSQN.Item3)))
                    dest.infDPS.valores.trib.tribMun.pAliq = declaracaoOrig.Servico.Valores.Aliquota.ToString().Replace(",", ".");

                dest.infDPS.valores.trib.tribMun.tpImunidadeSpecified = false;

                //5 == Imunidade, 6 e 7 == Exigibilidade Suspensa
                if (declaracaoOrig.Servico.ExigibilidadeISS == 5 || declaracaoOrig.Servico.ExigibilidadeISS == 6 || declaracaoOrig.Servico.ExigibilidadeISS == 7)
                {
                    // Only immunity, code 5, marks tpImunidade as present; codes 6 and 7 are
                    // suspension cases that keep the suspension group created next.
                    dest.infDPS.valores.trib.tribMun.tpImunidadeSpecified = declaracaoOrig.Servico.ExigibilidadeISS == 5;
                    dest.infDPS.valores.trib.tribMun.exigSusp = new TCExigSuspensa();

                    string tpImunidadeISS = FunGenericas.BuscaCampoComplementoRps(envio, "tpImunidadeISS", infRps.IdentificacaoRps.Numero, infRps.IdentificacaoRps.Serie, Convert.ToInt32(infRps.IdentificacaoRps.Tipo));
                    if (String.IsNullOrEmpty(tpImunidadeISS))
                        tpImunidadeISS = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "tpImunidadeISS").Trim().ToUpper();
                    if (!String.IsNullOrEmpty(tpImunidadeISS))
                    {
                        // Immunity types 0 to 5 map directly and any other non-empty text maps to
                        // Item0; an empty lookup leaves the default.
                        switch (tpImunidadeISS)
                        {
                            case "0":
                                dest.infDPS.valores.trib.tribMun.tpImunidade = TSTipoImunidadeISSQN.Item0;
                                break;
                            case "1":
                                dest.infDPS.valores.trib.tribMun.tpImunidade = TSTipoImunidadeISSQN.Item1;
                                break;
                            case "2":
                                dest.infDPS.valores.trib.tribMun.tpImunidade = TSTipoImunidadeISSQN.Item2;
                                break;
                            case "3":
                                dest.infDPS.valores.trib.tribMun.tpImunidade = TSTipoImunidadeISSQN.Item3;
                                break;
                            case "4":
                                dest.infDPS.valores.trib.tribMun.tpImunidade = TSTipoImunidadeISSQN.Item4;
                                break;
                            case "5":
                                dest.infDPS.valores.trib.tribMun.tpImunidade = TSTipoImunidadeISSQN.Item5;
                                break;
                            default:
                                dest.infDPS.valores.trib.tribMun.tpImunidade = TSTipoImunidadeISSQN.Item0;
                                break;
                        }
                    }

                    // The process number is looked up per RPS and then in configuration, and stays
                    // null when neither has one.
                    dest.infDPS.valores.trib.tribMun.exigSusp.nProcesso = null;
                    var nProcesso = FunGenericas.BuscaCampoComplementoRps(envio, "nProcesso", infRps.IdentificacaoRps.Numero, infRps.IdentificacaoRps.Serie, Convert.ToInt32(infRps.IdentificacaoRps.Tipo));
                    if (String.IsNullOrEmpty(nProcesso))
                        nProcesso = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "nProcesso").Trim().ToUpper();
                    if (!String.IsNullOrEmpty(nProcesso))
                        dest.infDPS.valores.trib.tribMun.exigSusp.nProcesso = nProcesso;

                    // For immunity the suspension group is dropped again, discarding any nProcesso
                    // just stored; codes 6 and 7 choose the suspension type.
                    switch (declaracaoOrig.Servico.ExigibilidadeISS)
                    {
                        case 5:
                            dest.infDPS.valores.trib.tribMun.exigSusp = null;
                            break;
                        case 6:
                            dest.infDPS.valores.trib.tribMun.exigSusp.tpSusp = TSOpExigSuspensa.Item1;
                            break;
                        case 7:
                            dest.infDPS.valores.trib.tribMun.exigSusp.tpSusp = TSOpExigSuspensa.Item2;
                            break;
                    }
                }

                // Federal withholdings are gathered into tribFederal and pisCofins, which are
                // attached to the DPS once filled.
                TCTribFederal tribFederal = new TCTribFederal();
                TCTribOutrosPisCofins pisCofins = new TCTribOutrosPisCofins();
                // tpRetPisCofins is always flagged present; an empty or unknown code becomes Item0
                // through RetornaTpRetPisCofins.
                pisCofins.tpRetPisCofinsSpecified = true;
                pisCofins.tpRetPisCofins = RetornaTpRetPisCofins(declaracaoOrig.Servico.tpRetPisCofins);

                decimal ret_vOutrosTributos = 0;

                // IR is written only when positive, with a comma separator swapped for a dot.
                if (declaracaoOrig.Servico.Valores.ValorIr > 0)
                {
                    tribFederal.vRetIRRF = declaracaoOrig.Servico.Valores.ValorIr.ToString().Replace(",", ".");
                }

                //Se Tags PIS e COFINS for igual a "1" ou "3" -  pAlicPis, pAliqCofins, vCofins, vPis, vBCPisCofins <- 0,00
                if (declaracaoOrig.Servico.tpRetPisCofins != null && (declaracaoOrig.Servico.tpRetPisCofins.Equals("1") || declaracaoOrig.Servico.tpRetPisCofins.Equals("3")))
                {
                    pisCofins.pAliqPis = "0.00";
                    pisCofins.pAliqCofins = "0.00";
                    pisCofins.vCofins = "0.00";
                    pisCofins.vPis = "0.00";
                    pisCofins.vBCPisCofins = "0.00";
                }

                else
                {
                    // An amount needs both its Specified flag and a positive value. The rates
                    // always come from the first service complement, whichever RPS is being
                    // converted, formatted with a dot and two decimals.
                    if (declaracaoOrig.Servico.Valores.ValorPisSpecified && declaracaoOrig.Servico.Valores.ValorPis > 0)
                    {
                        pisCofins.vPis = declaracaoOrig.Servico.Valores.ValorPis.ToString().Replace(",", ".");
                        pisCofins.pAliqPis = envio.ComplementoServicos[0].Servico.Valores.AliquotaPis.ToString("F2", CultureInfo.InvariantCulture);
                    }

                    if (declaracaoOrig.Servico.Valores.ValorCofinsSpecified && declaracaoOrig.Servico.Valores.ValorCofins > 0)
                    {
                        pisCofins.vCofins = declaracaoOrig.Servico.Valores.ValorCofins.ToString().Replace(",", ".");
                        pisCofins.pAliqCofins = envio.ComplementoServicos[0].Servico.Valores.AliquotaCofins.ToString("F2", CultureInfo.InvariantCulture);
                    }

                    //Se Tag vCof foram maior que '0' - informar - vBCPisCofins <- declaracaoOrig.Rps.Servicos.BaseCofins
                    if ((pisCofins != null && pisCofins.vPis != null && pisCofins.vPis != "0") || (pisCofins.vCofins != null && pisCofins.vCofins != "0"))
                    {
                        // vPis and vCofins stay null unless written above, and a positive decimal
                        // never prints as 0, so the base is filled whenever either amount was
                        // written.
                        pisCofins.vBCPisCofins = declaracaoOrig.Servico.Valores.BaseCofins.ToString("F2", CultureInfo.InvariantCulture);
                    }
                }

                // vRetCSLL carries the combined retention chosen by tpRetPisCofins, not CSLL
                // alone; code 1 with CSLL 10, PIS 6.50 and COFINS 30 gives 46.50.
                ret_vOutrosTributos = CalculavRetCsll(declaracaoOrig.Servico);
                tribFederal.vRetCSLL = ret_vOutrosTributos.ToString("F2", CultureInfo.InvariantCulture);

                //Inserir no XML NFSE a TAG PIS COFINS
                tribFederal.piscofins = pisCofins;
                dest.infDPS.valores.trib.tribFed = tribFederal;

                string ret_CST_tag_cofins_pis = "";
                // CST is set when either amount is positive, regardless of its Specified flag;
                // codes 00 to 09 map directly and any other text, null included, maps to Item01.
                if (declaracaoOrig.Servico.Valores.ValorPis > 0 || declaracaoOrig.Servico.Valores.ValorCofins > 0)
                {
                    ret_CST_tag_cofins_pis = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CST;

                    switch (ret_CST_tag_cofins_pis)
                    {
                        case "00":
                            dest.infDPS.valores.trib.tribFed.piscofins.CST = TSTipoCST.Item00;
                            break;
                        case "01":
                            dest.infDPS.valores.trib.tribFed.piscofins.CST = TSTipoCST.Item01;
                            break;
                        case "02":
                            dest.infDPS.valores.trib.tribFed.piscofins.CST = TSTipoCST.Item02;
                            break;
                        case "03":
                            dest.infDPS.valores.trib.tribFed.piscofins.CST = TSTipoCST.Item03;
                            break;
                        case "04":
                            dest.infDPS.valores.trib.tribFed.piscofins.CST = TSTipoCST.Item04;
                            break;
                        case "05":
                            dest.infDPS.valores.trib.tribFed.piscofins.CST = TSTipoCST.Item05;
                            break;
                        case "06":
                            dest.infDPS.valores.trib.tribFed.piscofins.CST = TSTipoCST.Item06;
                            break;
                        case "07":
                            dest.infDPS.valores.trib.tribFed.piscofins.CST = TSTipoCST.Item07;
                            break;
                        case "08":
                            dest.infDPS.valores.trib.tribFed.piscofins.CST = TSTipoCST.Item08;
                            break;
                        case "09":
                            dest.infDPS.valores.trib.tribFed.piscofins.CST = TSTipoCST.Item09;
                            break;
                        default:
                            dest.infDPS.valores.trib.tribFed.piscofins.CST = TSTipoCST.Item01;
                            break;
                    }
                }

                // totTrib is recreated here, replacing the object allocated before the loop.
                dest.infDPS.valores.trib.totTrib = new TCTribTotal();

                // For opSimpNac 2 or 3 monetary totals are sent: federal is PIS + COFINS + INSS +
                // IR + CSLL, state is 0.00, municipal is ISS. PIS 6.50, COFINS 30, INSS 0, IR 15
                // and CSLL 10 give 61.50.
                if (opSimpNac == 2 || opSimpNac == 3)
                {
                    TCTribTotalMonet totTribFederalEstadualMunicipal = new TCTribTotalMonet();

                    totTribFederalEstadualMunicipal.vTotTribFed = (declaracaoOrig.Servico.Valores.ValorPis + declaracaoOrig.Servico.Valores.ValorCofins +
                        declaracaoOrig.Servico.Valores.ValorInss + declaracaoOrig.Servico.Valores.ValorIr + declaracaoOrig.Servico.Valores.ValorCsll).ToString("#0.00").Replace(",", ".");
                    totTribFederalEstadualMunicipal.vTotTribEst = "0.00";
                    totTribFederalEstadualMunicipal.vTotTribMun = declaracaoOrig.Servico.Valores.ValorIss.ToString("#0.00").Replace(",", ".");
                    dest.infDPS.valores.trib.totTrib.Item = totTribFederalEstadualMunicipal;
                }

                else
                {
                    // opSimpNac 1 sends only the indicator Item0 instead of amounts.
                    TSTipoIndTotTrib totTribFederalEstadualMunicipal = TSTipoIndTotTrib.Item0;
                    dest.infDPS.valores.trib.totTrib.Item = totTribFederalEstadualMunicipal;
                }

                // ConverteIBSCBS returns null when the RPS has no IBSCBS group, which leaves the
                // group out of the DPS.
                TCIBSCBS ibsCbs = ConverteIBSCBS(declaracaoOrig);
                dest.infDPS.IBSCBS = ibsCbs;
            }

            return dest;
        }

        /// <summary>
        /// Sums the retentions selected by tpRetPisCofins: 1 or 3 give CSLL + PIS + COFINS, 4 gives
        /// PIS + COFINS, 5 PIS, 6 COFINS, 7 CSLL + COFINS, 8 CSLL, 9 CSLL + PIS; 0, 2 or any other
        /// text give 0. Code 9 with CSLL 10 and PIS 6.50 returns 16.50.
        /// </summary>
        private static decimal CalculavRetCsll(tcDadosServico Servico)
        {
            decimal vRetCsll = 0;
            // Null and empty both return 0 here, before any Equals call is made on the code.
            if (string.IsNullOrEmpty(Servico.tpRetPisCofins))
            {
                Log.WriteLine("Servico.tpRetPisCofins não preenchido ou não enviado...... ");
                return vRetCsll;
            }

            // The codes are exclusive, so at most one of the following assignments changes
            // vRetCsll.
            if (Servico.tpRetPisCofins.Equals("0") || Servico.tpRetPisCofins.Equals("2"))
            {
                vRetCsll = 0;
            }

            if (Servico.tpRetPisCofins.Equals("1") || Servico.tpRetPisCofins.Equals("3"))//PIS/COFINS retidos na fonte
            {
                vRetCsll = Servico.Valores.ValorCsll + Servico.Valores.ValorPis + Servico.Valores.ValorCofins;
            }

            if (Servico.tpRetPisCofins.Equals("4"))//Retenção somente de PIS/COFINS
            {
                vRetCsll = Servico.Valores.ValorPis + Servico.Valores.ValorCofins;
            }

            if (Servico.tpRetPisCofins.Equals("5"))//Apenas PIS
            {
                vRetCsll = Servico.Valores.ValorPis;
            }

            if (Servico.tpRetPisCofins.Equals("6"))//Apenas COFINS
            {
                vRetCsll = Servico.Valores.ValorCofins;
            }

            if (Servico.tpRetPisCofins.Equals("7"))//Retenção somente de CSLL/COFINS
            {
                vRetCsll = Servico.Valores.ValorCsll + Servico.Valores.ValorCofins;
            }

            if (Servico.tpRetPisCofins.Equals("8"))//Apenas CSLL
            {
                vRetCsll = Servico.Valores.ValorCsll;
            }

            if (Servico.tpRetPisCofins.Equals("9"))//Retenção somente de CSLL/PIS
            {
                vRetCsll = Servico.Valores.ValorCsll + Servico.Valores.ValorPis;
            }
            return vRetCsll;
        }

        /// <summary>
        /// The match ignores letter case, so sp gives SP; any code not listed, such as XX, comes
        /// back as TO.
        /// </summary>
        private TSUF selecionaTuf_NFSe(string uf)
        {
            switch (uf.ToUpper())
            {
                case "AC":
                    return TSUF.AC;
                case "AL":
                    return TSUF.AL;
                case "AM":
                    return TSUF.AM;
                case "AP":
                    return TSUF.AP;
                case "BA":
                    return TSUF.BA;
                case "CE":
                    return TSUF.CE;
                case "DF":
                    return TSUF.DF;
                case "ES":
                    return TSUF.ES;
                case "GO":
                    return TSUF.GO;
                case "MA":
                    return TSUF.MA;
                case "MG":
                    return TSUF.MG;
                case "MS":
                    return TSUF.MS;
                case "MT":
                    return TSUF.MT;
                case "PA":
                    return TSUF.PA;
                case "PB":
                    return TSUF.PB;
                case "PE":
                    return TSUF.PE;
                case "PI":
                    return TSUF.PI;
                case "PR":
                    return TSUF.PR;
                case "RJ":
                    return TSUF.RJ;
                case "RN":
                    return TSUF.RN;
                case "RO":
                    return TSUF.RO;
                case "RR":
                    return TSUF.RR;
                case "RS":
                    return TSUF.RS;
                case "SC":
                    return TSUF.SC;
                case "SE":
                    return TSUF.SE;
                case "SP":
                    return TSUF.SP;
                case "TO":
                    return TSUF.TO;
                default:
                    return TSUF.TO;
            }
        }

        /// <summary>
        /// Reverse mapping; an enum value outside the listed states gives an empty string.
        /// </summary>
        private string selecionaTuf_NFSe(TSUF tsUf)
        {
            switch (tsUf)
            {
                case TSUF.AC:
                    return "AC";
                case TSUF.AL:
                    return "AL";
                case TSUF.AM:
                    return "AM";
                case TSUF.AP:
                    return "AP";
                case TSUF.BA:
                    return "BA";
                case TSUF.CE:
                    return "CE";
                case TSUF.DF:
                    return "DF";
                case TSUF.ES:
                    return "ES";
                case TSUF.GO:
                    return "GO";
                case TSUF.MA:
                    return "MA";
                case TSUF.MG:
                    return "MG";
                case TSUF.MS:
                    return "MS";
                case TSUF.MT:
                    return "MT";
                case TSUF.PA:
                    return "PA";
                case TSUF.PB:
                    return "PB";
                case TSUF.PE:
                    return "PE";
                case TSUF.PI:
                    return "PI";
                case TSUF.PR:
                    return "PR";
                case TSUF.RJ:
                    return "RJ";
                case TSUF.RN:
                    return "RN";
                case TSUF.RO:
                    return "RO";
                case TSUF.RR:
                    return "RR";
                case TSUF.RS:
                    return "RS";
                case TSUF.SC:
                    return "SC";
                case TSUF.SE:
                    return "SE";
                case TSUF.SP:
                    return "SP";
                case TSUF.TO:
                    return "TO";
                default:
                    return "";
            }
        }

        /// <summary>
        /// For operacao NotaFiscalNacionalConsultar the body holds a
        /// web:NotaFiscalNacionalConsultar element whose xml child wraps the payload in CDATA. The
        /// payload therefore needs no escaping, but it must not contain the sequence ]]&gt;, which
        /// would end the CDATA early.
        /// </summary>
        private static string MontaEnvelopeSoapWsEnvio(string xml,string operacao)
        {
            string e = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:web=\"http://webservices.sil.com/\">" +
                "<soapenv:Header/>" +
                "<soapenv:Body>" +
                "<web:" + operacao + ">" +
                "<xml><![CDATA[" + xml + "]]></xml>" +
                "</web:" + operacao + ">" +
                "</soapenv:Body>" +
            "</soapenv:Envelope>";

            return e;
        }

        /// <summary>
        /// Posts the SOAP envelope and returns the response body as text. An HTTP error that still
        /// carries a response yields that body, a WebException without one yields an empty string,
        /// and other exceptions propagate.
        /// </summary>
        private static string Transmite(string url, X509Certificate2 certificado, string metodo, string xml, string operacao)
        {

            // Valida o certficado do server
            string ret = "";

            // operacao is appended to NotaFiscalNacional, so Consultar becomes
            // NotaFiscalNacionalConsultar.
            string operacaoCompleta = "NotaFiscalNacional" + operacao;

            Log.WriteLine("Url: " + url);
            Log.WriteLine("operacaoCompleta: " + operacaoCompleta);
            string xmlEnvelope = MontaEnvelopeSoapWsEnvio(xml, operacaoCompleta);
            
            // Both settings are static members of ServicePointManager, so they apply to every
            // later request made through it in the process, not only this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                // Se tem o https, acrescenta o certificado na requisição
                if (url.ToLower().StartsWith("https"))
                {


                    // The client certificate is attached only for https addresses; plain http
                    // requests go out without it.
                    Log.WriteLine("certificado versao: " + certificado.Version);
                    Log.WriteLine("certificado expira :" + certificado.GetExpirationDateString());
                    request.ClientCertificates.Add(certificado);
                }

                request.Method = metodo;
                request.ContentType = "text/xml;charset=UTF-8";
                // KeepAlive false closes the connection after this single exchange.
                request.KeepAlive = false;

                // Monta o corpo do envelope soap
                UTF8Encoding encoding = new UTF8Encoding();
                // The envelope is encoded as UTF-8 to match the declared charset, and
                // ContentLength must equal this byte count before the stream is written.
                byte[] bytes = encoding.GetBytes(xmlEnvelope);
                request.ContentLength = bytes.Length;
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();

                // Obtem a resposta
                var response = request.GetResponse();
                // StreamReader honours a byte-order mark if present and otherwise reads UTF-8.
                StreamReader reader = new StreamReader(response.GetResponseStream());
                ret = reader.ReadToEnd();
                reader.Close();

                return ret;
            }
            catch (WebException ex)
            {
                Log.WriteLine("ERRO Transm...: " + ex.ToString());

                // Error responses, such as an HTTP 500 carrying a SOAP fault, are read and
                // returned like a normal body, so callers parse them too.
                if (ex.Response != null)
                {
                    using (var response = (HttpWebResponse)ex.Response)
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            ret = reader.ReadToEnd();
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Decompresses a gzip byte array fully in memory and decodes the result as UTF-8; input
        /// that is not gzip makes GZipStream throw.
        /// </summary>
        private string Unzip(byte[] bytes)
        {
            var msi = new MemoryStream(bytes);
            var mso = new MemoryStream();
            using (var gs = new GZipStream(msi, CompressionMode.Decompress))
            {
                gs.CopyTo(mso);
            }

            return Encoding.UTF8.GetString(mso.ToArray());

        }

        /// <summary>
        /// Writes the DPS Id as the only line of
        /// lotes\&lt;cnpj&gt;\&lt;numero&gt;.&lt;serie&gt;.&lt;tipo&gt;, relative to the working
        /// directory. The folder is created when missing, and an earlier file for the same RPS is
        /// overwritten.
        /// </summary>
        private void SalvaArquivoConsultaRps_ChaveDPS(string ID, string cnpj, tcIdentificacaoRps rps)
        {
            string path = @"lotes\" + cnpj;

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Grava arquivo para consulta de RPS
            StreamWriter arqCons;
            path = path + "\\" + rps.Numero + "." + rps.Serie + "." + rps.Tipo;
            arqCons = new StreamWriter(path);
            arqCons.WriteLine(ID);
            arqCons.Close();
        }

        /// <summary>
        /// Reads back the Id stored by SalvaArquivoConsultaRps_ChaveDPS. The path must match
        /// exactly, including untrimmed number and series, and a missing file returns an empty
        /// string.
        /// </summary>
        private string SelecionaChaveDPS(BeltaroConsultarNfseRpsEnvio envio)
        {
            var path = @"lotes\" + envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "\\" + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "." +
              envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            if (!File.Exists(path))
            {
                Log.WriteLine("ERRO: arquivo \"" + path + "\" contendo a chave do DPS não encontrado");
                return "";
            }
            StreamReader sr = new StreamReader(path);
            string ret = sr.ReadLine();
            sr.Close();
            return ret;
        }

        /// <summary>
        /// Exclusivo indústria para fins de LOG
        /// </summary>
        /// <param name="declaracaoOrig"></param>
        private void ImprimeNovasTagsValorIBSCBS(tcInfDeclaracaoPrestacaoServico declaracaoOrig)
        {
            // Logs selected IBS/CBS values for diagnosis. The gCompraGov and total groups are
            // checked for null before their fields are read, and the optional gCompraGov numbers
            // are logged only when they have a value.
            if (declaracaoOrig.IBSCBS != null && declaracaoOrig.IBSCBS.valores != null && declaracaoOrig.IBSCBS.valores.trib != null)
            {
                if (declaracaoOrig.IBSCBS.valores.trib.gCompraGov != null)
                {
                    var gCompraGov = declaracaoOrig.IBSCBS.valores.trib.gCompraGov;
                    if (gCompraGov.tpEnteGov.HasValue)
                        Log.WriteLine("declaracaoOrig.IBSCBS.valores.trib.gCompraGov.tpEnteGov " + declaracaoOrig.IBSCBS.valores.trib.gCompraGov.tpEnteGov);
                    if (gCompraGov.pRedutor.HasValue)
                        Log.WriteLine("declaracaoOrig.IBSCBS.valores.trib.gCompraGov.pRedutor " + declaracaoOrig.IBSCBS.valores.trib.gCompraGov.pRedutor);
                    if (gCompraGov.tpOperGov.HasValue)
                        Log.WriteLine("declaracaoOrig.IBSCBS.valores.trib.gCompraGov.tpOperGov " + declaracaoOrig.IBSCBS.valores.trib.gCompraGov.tpOperGov);
                }

                if (declaracaoOrig.IBSCBS.valores.trib.total != null)
                {
                    var total = declaracaoOrig.IBSCBS.valores.trib.total;

                    if (total.IBSCBSTot != null)
                    {
                        var ibscbsTot = total.IBSCBSTot;
                        if (ibscbsTot != null)
                        {
                            Log.WriteLine("ibscbsTot.vBCIBSCBS " + ibscbsTot.vBCIBSCBS);
                            Log.WriteLine("ibscbsTot.gIBS.gIBSUF.vDevTrib " + ibscbsTot.gIBS.gIBSUF.vDevTrib);
                            Log.WriteLine("ibscbsTot.gIBS.gIBSUF.vIBSUF " + ibscbsTot.gIBS.gIBSUF.vIBSUF);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Exclusivo indústria para fins de LOG
        /// </summary>
        /// <param name="envio"></param>
        private void ImprimeNovasTagsServicoIBSCBS(BeltaroEnviarLoteRpsEnvio envio)
        {
            // Logs cClassTrib for each service complement that carries an IBSCBS group;
            // ComplementoServicos itself must not be null.
            for (int i = 0; i < envio.ComplementoServicos.Length; i++)
            {
                var srv = envio.ComplementoServicos[i].Servico;
                if (srv.IBSCBS != null)
                {
                    Log.WriteLine("servicos.IBSCBS.cClassTrib " + srv.IBSCBS.cClassTrib);
                }
            }
        }

        /// <summary>
        /// Logs only the first node, and only when the list is non-null and non-empty, so it never
        /// throws for missing elements.
        /// </summary>
        private static void ImprimeCampo(XmlNodeList campo, string nomeCampo)
        {
            if (campo != null && campo.Count > 0)
                Log.WriteLine(nomeCampo + ": " + campo[0].InnerText);
        }

        /// <summary>
        /// Reads the series from the controle file named CPF/CNPJ.Protocolo. A missing file, a read
        /// error or a first line without a pipe all fall back to series 1.
        /// </summary>
        private static string CarregaSerie(BeltaroConsultarLoteRpsEnvio envio)
        {
            var chave = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;

            Log.WriteLine("Procurando arquivo: " + chave);
            if (File.Exists("controle\\" + chave))
            {
                Log.WriteLine("Arquivo Encontrado");
                try
                {
                    using StreamReader arq = new StreamReader("controle\\" + chave);
                    string rpsSerie = arq.ReadLine();
                    string[] partesRpsSerie = rpsSerie.Split('|');
                    // The remaining lines are read to walk through the file, but only the series
                    // leaves this method.
                    var chaveAcesso = arq.ReadLine();
                    var dataEmissao = arq.ReadLine();
                    var nNFSe = VerificaRetornanNFSe(arq, chaveAcesso);
                    return partesRpsSerie[1];
                }

                catch (Exception ex)
                {
                    Log.WriteLine("ERRO em CarregaSerie: " + ex.Message);
                    return "1";
                }
            }
            else
            {
                Log.WriteLine("Arquivo NÃO Encontrado");
                return "1";
            }
        }

        /// <summary>
        /// Parses the decoded NFS-e and returns the Id attribute of the first infNFSe in NAMESPACE.
        /// A missing element or attribute throws, which the callers' try turns into E99; the
        /// callers then remove the NFS prefix.
        /// </summary>
        private static string CarregaId(string xmlFinal)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlFinal);
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsMgr.AddNamespace("nfse", NAMESPACE);
            XmlNode ret = xmlDoc.SelectSingleNode("//nfse:infNFSe", nsMgr);
            var idChaveAcesso = ret.Attributes["Id"].Value;
            Log.WriteLine("Chave de Acesso: " + idChaveAcesso);
            return idChaveAcesso;
        }

        /// <summary>
        /// Retorna um XMLDocument para uso posterior, e o "Status" por referência.
        /// </summary>
        /// <param name="resp"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private static XmlDocument ConteudoReturn_Status(string resp, ref string status)
        {
            // Parses the SOAP response, takes the first element named return and parses its text,
            // already unescaped by InnerText, as a second document. A response without return, or
            // whose return text is not XML, throws; every caller runs this inside its try and
            // answers E99.
            XmlDocument xmldocReturn = new XmlDocument();
            xmldocReturn.XmlResolver = null;
            xmldocReturn.LoadXml(resp);
            string conteudoReturn = xmldocReturn.GetElementsByTagName("return")[0].InnerText;

            XmlDocument conteudoReturn_xmlD = new XmlDocument();
            conteudoReturn_xmlD.XmlResolver = null;
            conteudoReturn_xmlD.LoadXml(conteudoReturn);

            var conteudoReturn_Status_nodeList = conteudoReturn_xmlD.GetElementsByTagName("Status");

            // Status comes from the first Status element anywhere in the inner document; with
            // none, status becomes an empty string.
            if (conteudoReturn_Status_nodeList != null && conteudoReturn_Status_nodeList.Count > 0)
                status = conteudoReturn_Status_nodeList[0].InnerText;
            else
                status = "";

            ImprimeCampo(conteudoReturn_Status_nodeList, "Status");


            return conteudoReturn_xmlD;
        }

        /// <summary>
        /// Keys longer than 40 characters give the 9 characters starting at index 27 with leading
        /// zeros removed, so 000001234 becomes 1234, and 9 zeros become an empty string. Null,
        /// empty or shorter keys give 0.
        /// </summary>
        public static string PegaNumeroNotaDaChaveAcesso(string chave)
        {
            //Pegar Número da Nota da Chave de Acesso
            if (!string.IsNullOrEmpty(chave) && chave.Length > 40)
            {
                var notaSegundaParte = chave.Substring(27, 9);
                notaSegundaParte = notaSegundaParte.TrimStart(new Char[] { '0' });
                return notaSegundaParte;
            }
            else
            {
                return "0"; // retornar para integrador SEM o Número de NFSe
            }
        }

        //Responsáveis por CONSULTAR
        public static string VerificaRetornanNFSe(StreamReader arq, string chave)
        {
            // Consumes the next line of the open control file as the note number. When that line
            // is missing or empty the number is derived from the access key, and a read error
            // gives 0.
            try
            {
                string nNFSe = arq.ReadLine();

                if (string.IsNullOrEmpty(nNFSe))
                    nNFSe = PegaNumeroNotaDaChaveAcesso(chave);

                Log.WriteLine("VerificaRetornanNFSe_nNFSe: " + nNFSe);
                return nNFSe;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Erro VerificaRetornanNFSe: " + ex.Message);
                return "0"; // retornar para integrador SEM o Número de NFSe
            }
        }

        /// <summary>
        /// Retorna o valor do tpRetPisCofins se passado o parametro; Caso seja vazio retorna 0 como padrão.
        /// </summary>
        /// <param name="tpRetPisCofins"></param>
        /// <returns>Novo Valor.</returns>
        public static TSTipoRetPISCofins RetornaTpRetPisCofins(string tpRetPisCofins)
        {
            if (String.IsNullOrEmpty(tpRetPisCofins))
                return TSTipoRetPISCofins.Item0;

            // Codes 0 to 9 map one-to-one; any other text also gives Item0, the same as an empty
            // value.
            switch (tpRetPisCofins)
            {
                case "0":
                    return TSTipoRetPISCofins.Item0;
                case "1":
                    return TSTipoRetPISCofins.Item1;
                case "2":
                    return TSTipoRetPISCofins.Item2;
                case "3":
                    return TSTipoRetPISCofins.Item3;
                case "4":
                    return TSTipoRetPISCofins.Item4;
                case "5":
                    return TSTipoRetPISCofins.Item5;
                case "6":
                    return TSTipoRetPISCofins.Item6;
                case "7":
                    return TSTipoRetPISCofins.Item7;
                case "8":
                    return TSTipoRetPISCofins.Item8;
                case "9":
                    return TSTipoRetPISCofins.Item9;
                default:
                    return TSTipoRetPISCofins.Item0;
            }
        }

        /// <summary>
        /// Copies the RPS IBS/CBS group into the DPS types. A null declaration throws, a missing
        /// group returns null, and each optional subgroup is converted only when present.
        /// </summary>
        public TCIBSCBS ConverteIBSCBS(tcInfDeclaracaoPrestacaoServico declaracao)
        {
            if (declaracao == null)
                throw new Exception("Declaração não informada.");

            if (declaracao.IBSCBS == null)
                return null;

            var ibsCbs = declaracao.IBSCBS;

            // finNFSe, indFinal and indDest are always converted; ConverteSByte turns null into 0
            // and throws on empty or non-numeric text or on values outside -128 to 127.
            var destinationRoot = new TCIBSCBS
            {
                finNFSe = ConverteSByte(ibsCbs.finNFSe),
                indFinal = ConverteSByte(ibsCbs.indFinal),
                indDest = ConverteSByte(ibsCbs.indDest),
            };

            // tpOper and tpEnteGov are set only for non-empty text; otherwise the destination
            // keeps its default.
            if (!string.IsNullOrEmpty(ibsCbs.tpOper))
                destinationRoot.tpOper = ConverteSByte(ibsCbs.tpOper);
            if (!string.IsNullOrEmpty(ibsCbs.tpEnteGov))
                destinationRoot.tpEnteGov = ConverteSByte(ibsCbs.tpEnteGov);

            // The references are copied into a new list, so later changes to the source list do
            // not reach the DPS; an empty list leaves gRefNFSe unset.
            if (ibsCbs.gRefNFSe != null && ibsCbs.gRefNFSe.refNFSe != null && ibsCbs.gRefNFSe.refNFSe.Count > 0)
            {                
                destinationRoot.gRefNFSe = new TCGRefNFSe
                {
                    // Copia apenas a lista de strings
                    refNFSe = new List<string>(ibsCbs.gRefNFSe.refNFSe)
                };
            }

            // --- Mapeamento do Destinatário (tcDest) ---
            if (destinationRoot.indDest == 1 && ibsCbs.dest != null)
            {
                // The recipient is converted only when indDest parsed to 1; with any other value a
                // supplied dest group is dropped.
                destinationRoot.dest = ConverteDestIBSCBS(ibsCbs.dest);
            }

            // --- Mapeamento do Imóvel (tcImovel) ---
            if (ibsCbs.imovel != null)
            {
                destinationRoot.imovel = ConverteImovelIBSCBS(ibsCbs.imovel);
            }

            // --- Mapeamento dos Valores (tcValores) ---
            if (ibsCbs.valores != null)
            {
                destinationRoot.valores = ConverteValoresIBSCBS(ibsCbs.valores);
            }

            return destinationRoot;
        }

        private TCDest ConverteDestIBSCBS(tcDest origem)
        {
            // A null recipient gives null, so the caller's own null check and this one agree.
            if (origem == null) return null;

            // Document, its choice name, name, phone and email are copied field by field without
            // reformatting.
            var destino = new TCDest
            {
                Item = origem.Item,
                ItemElementName = origem.ItemElementName,
                xNome = origem.xNome,
                fone = origem.fone,
                email = origem.email
            };

            if (origem.end != null)
                destino.end = ConverteDestEndIBSCBS(origem.end);

            return destino;
        }

        private TCDestEnd ConverteDestEndIBSCBS(tcDestEnd origem)
        {
            var destino = new TCDestEnd
            {
                xLgr = origem.xLgr,
                nro = origem.nro,
                xCpl = origem.xCpl,
                xBairro = origem.xBairro,                
            };


            // --- Mapeamento do "Item" (CHOICE: end/endExt) ---
            if (origem.Item != null)
            {
                // The choice name is carried across by enum member name, so both enums must
                // declare the same names, and Enum.Parse throws on a name TCEndChoice lacks. It is
                // set only when an address item is present.
                destino.ItemElementName = (TCEndChoice)Enum.Parse(typeof(TCEndChoice), origem.ItemElementName.ToString());
                switch (origem.ItemElementName)
                {
                    case tcEndChoice.endNac:
                        // The cast follows the choice name, so the source item must really be a
                        // tcEndNac when the name says endNac.
                        var endNacOrigem = (tcEndNac)origem.Item;
                        destino.Item = new TCEndNac
                        {
                            cMun = endNacOrigem.cMun,
                            CEP = endNacOrigem.CEP
                        };
                        break;
                    case tcEndChoice.endExt:
                        var endExtOrigem = (tcEndExt)origem.Item;
                        destino.Item = new TCEndExt
                        {
                            cPais = endExtOrigem.cPais,
                            cEndPost = endExtOrigem.cEndPost,
                            xCidade = endExtOrigem.xCidade,
                            xEstProvReg = endExtOrigem.xEstProvReg
                        };
                        break;
                }
            }
            return destino;
        }
        private TCImovel ConverteImovelIBSCBS(tcImovel origem)
        {
            // Copies the registry identifiers and, when present, the address and its foreign part;
            // a null origem throws here, which the caller avoids by checking first.
            var destino = new TCImovel
            {
                inscImobFisc = origem.inscImobFisc,
                cCIB = origem.cCIB,
            };

            if (origem.end != null)
            {
                destino.end = new TCImovelEnd
                {
                    CEP = origem.end.CEP,
                    xLgr = origem.end.xLgr,
                    nro = origem.end.nro,
                    xCpl = origem.end.xCpl,
                    xBairro = origem.end.xBairro,
                };
                if (origem.end.endExt != null)
                {
                    destino.end.endExt = new TCImovelEndExt
                    {
                        cEndPost = origem.end.endExt.cEndPost,
                        xCidade = origem.end.endExt.xCidade,
                        xEstProvReg = origem.end.endExt.xEstProvReg
                    };
                }
            }
            return destino;
        }
        private TCValores ConverteValoresIBSCBS(tcValores origem)
        {
            // Each part is converted only when present, so an empty source yields an empty
            // TCValores.
            if (origem == null) return null;

            var destino = new TCValores();

            if (origem.gReeRepRes != null)
                destino.gReeRepRes = ConverteGReeRepRes(origem.gReeRepRes);
            if (origem.trib != null)
                destino.trib = ConverteTribIBSCBS(origem.trib);

            return destino;
        }
        private TCGReeRepRes ConverteGReeRepRes(tcGReeRepRes origem)
        {
            // Source documents are converted in order and appended; a null list leaves
            // destino.documentos as the constructor created it.
            var destino = new TCGReeRepRes();
            if (origem.documentos != null)
            {
                foreach (var docOrigem in origem.documentos)
                {
                    destino.documentos.Add(ConverteDocumentoIBSCBS(docOrigem));
                }
            }
            return destino;
        }
        private TCDocumentos ConverteDocumentoIBSCBS(tcDocumentos origem)
        {
            var destino = new TCDocumentos();

            // --- Tratamento do "Item" (CHOICE: DFeNacional, docFiscalOutro, docOutro) ---
            destino.ItemElementName = (TCDocumentosChoiceType)Enum.Parse(typeof(TCDocumentosChoiceType), origem.ItemElementName.ToString());
            // The choice name is parsed by member name even when Item is null. Item itself is
            // rebuilt only for the three known kinds, and any other name leaves destino.Item null.
            if (origem.Item != null)
            {
                switch (origem.ItemElementName)
                {
                    case tcDocumentosChoiceType.DFeNacional:
                        var dfeOrigem = (tcDFeNacional)origem.Item;
                        // tipoChaveDFe goes through ConverteSByte, so it must be numeric text
                        // between -128 and 127, or null for 0.
                        destino.Item = new TCDFeNacional
                        {
                            tipoChaveDFe = ConverteSByte(dfeOrigem.tipoChaveDFe),
                            xTipoChaveDFe = dfeOrigem.xTipoChaveDFe,
                            chaveDFe = dfeOrigem.chaveDFe
                        };
                        break;
                    case tcDocumentosChoiceType.docFiscalOutro:
                        var fiscalOrigem = (tcDocFiscalOutro)origem.Item;
                        destino.Item = new TCDocFiscalOutro
                        {
                            cMunDocFiscal = fiscalOrigem.cMunDocFiscal,
                            nDocFiscal = fiscalOrigem.nDocFiscal,
                            xDocFiscal = fiscalOrigem.xDocFiscal
                        };
                        break;
                    case tcDocumentosChoiceType.docOutro:
                        var outroOrigem = (tcDocOutro)origem.Item;
                        destino.Item = new TCDocOutro
                        {
                            nDoc = outroOrigem.nDoc,
                            xDoc = outroOrigem.xDoc
                        };
                        break;
                }
            }

            // --- Mapeamento de "fornec" (TCFornec) ---
            if (origem.fornec != null)
            {
                // The supplier's document kind is mapped by enum member name, like the other
                // choices, and throws on a name the destination enum lacks.
                destino.fornec = new TCFornec
                {
                    Item = origem.fornec.Item,
                    ItemElementName = (TCTipoDocumentoIdentificacao)Enum.Parse(typeof(TCTipoDocumentoIdentificacao), origem.fornec.ItemElementName.ToString()),
                    xNome = origem.fornec.xNome
                };
            }

            // Dates, type, description and amount are copied as they are, with no reformatting.
            destino.dtEmiDoc = origem.dtEmiDoc;
            destino.dtCompDoc = origem.dtCompDoc;
            destino.tpReeRepRes = origem.tpReeRepRes;
            destino.xTpReeRepRes = origem.xTpReeRepRes;
            destino.vlrReeRepRes = origem.vlrReeRepRes;

            return destino;
        }
        /// <summary>
        /// Only gIBSCBS is carried over; the result is an empty TCTrib when the source has none.
        /// </summary>
        private TCTrib ConverteTribIBSCBS(tcTrib origem)
        {
            var destino = new TCTrib();
            if (origem.gIBSCBS != null)
            {
                destino.gIBSCBS = ConverteGIBSCBS(origem.gIBSCBS);
            }
            return destino;
        }
        private TCGIBSCBS ConverteGIBSCBS(tcGIBSCBS origem)
        {
            // CST, classification and presumed-credit codes are copied directly; the
            // regular-taxation and deferral subgroups follow only when present in the source.
            var destino = new TCGIBSCBS
            {
                CST = origem.CST,
                cClassTrib = origem.cClassTrib,
                cCredPres = origem.cCredPres,
            };
            
            if (origem.gTribRegular != null)
            {
                destino.gTribRegular = new TCGTribRegular
                {
                    CSTReg = origem.gTribRegular.CSTReg,
                    cClassTribReg = origem.gTribRegular.cClassTribReg,
                };
            }

            if (origem.gDif != null)
            {
                destino.gDif = new TCGDif
                {
                    pDifUF = origem.gDif.pDifUF,
                    pDifMun = origem.gDif.pDifMun,
                    pDifCBS = origem.gDif.pDifCBS
                };
            }

            return destino;
        }

        /// <summary>
        /// Convert.ToSByte parses the text with the current culture: null returns 0, empty or
        /// non-numeric text throws FormatException, and values outside -128 to 127 throw
        /// OverflowException.
        /// </summary>
        private sbyte ConverteSByte(string valor)
        {
            return Convert.ToSByte(valor);
        }
    }
}
