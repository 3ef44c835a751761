/*
 * Sends a DPS and cancels an NFS-e for the integrator. Each public method turns the integrator's
 * request into the national model, serializes it with SerializaXml, signs it with AssinaXml and
 * posts it through Transmite. It then reads the service status with ConteudoReturn_Status and
 * writes an XML reply into resposta. A successful send stores three control files, and
 * cancellation calls ObterDados with a key matching one of those names to recover the access key.
 * Inside the try blocks, a refusal by the service becomes code E90 and an exception becomes E99.
 */
using nfse_beldavikws_rtc_NFSe_v1_00;

using nfsecomum;
using nfsetipos;

using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;

namespace plugins
{
    public partial class plugin_beldavikws_rtc
    {
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_beldavikws_rtc BeltaroEnviarLoteRps " + VERSAO);

            try
            {
                // Cria XML envio
                TCNFSe nfse = ConverteEnviarLoteRpsEnvio_NFSe(envio, envio.EnviarLoteRpsEnvio);
                // Serialize, then sign the exact text: the signature covers whitespace too, so the
                // string must reach Transmite unchanged.
                string xmlEnvioAssinado = AssinaXml(SerializaXml(nfse), certificado);

                // Envia XML NFSe
                string respEnviar = Transmite(url, certificado, "POST", xmlEnvioAssinado, "Enviar");

                //Retorna Tag Return
                string status = "";
                // Only the exact status PROCESSADO_COM_SUCESSO counts as success; any other value,
                // an empty one included, takes the default branch.
                XmlDocument conteudoReturn = ConteudoReturn_Status(respEnviar, ref status);

                switch (status)
                {
                    case "PROCESSADO_COM_SUCESSO":
                        {
                            // The XML element holds the issued NFS-e as encoded text, and
                            // HtmlDecode turns entities such as &lt; back into markup before
                            // parsing. A missing element gives a null node, and the resulting
                            // exception ends in the E99 reply.
                            string xml = conteudoReturn.GetElementsByTagName("XML")[0].InnerText;
                            string xmlFinal = WebUtility.HtmlDecode(xml);

                            //Chave de Acesso
                            string chaveAcesso = CarregaId(xmlFinal).Replace("NFS", "");

                            XmlDocument conteudoXmlFinal = new XmlDocument();
                            conteudoXmlFinal.XmlResolver = null;
                            conteudoXmlFinal.LoadXml(xmlFinal);

                            // Each lookup takes the first element with that tag in document order.
                            string nNFSe = conteudoXmlFinal.GetElementsByTagName("nNFSe")[0].InnerText;
                            string dhProc = conteudoXmlFinal.GetElementsByTagName("dhProc")[0].InnerText;
                            string nDPS = conteudoXmlFinal.GetElementsByTagName("nDPS")[0].InnerText;
                            string serie = conteudoXmlFinal.GetElementsByTagName("serie")[0].InnerText;

                            // The control files are named after the lot's CNPJ; nDPS and dhProc
                            // are stored as the RPS number and the issue date.
                            SalvaArquivosControle(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, chaveAcesso, nDPS, serie, dhProc, nNFSe);

                            // Protocolo carries the access key and DataRecebimento the processing
                            // time; values are concatenated without escaping.
                            resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                   "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                   "<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>" +
                                   "<DataRecebimento>" + dhProc + "</DataRecebimento>" +
                                   "<Protocolo>" + chaveAcesso + "</Protocolo></EnviarLoteRpsResposta>";
                            break;
                        }

                    default:
                        {
                            // Only the first MensagemErro reaches the reply; if the service sent
                            // none, MsgErro[0] is null and the catch below answers E99 instead.
                            XmlNodeList MsgErro = conteudoReturn.GetElementsByTagName("MensagemErro");
                            ImprimeCampo(MsgErro, "MensagemErro");
                            resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                   "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                   "<ListaMensagemRetorno><MensagemRetorno><Codigo>E90</Codigo><Mensagem>" + MsgErro[0].InnerText +
                                   "</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // The catch covers conversion, signing, transport and parsing, so resposta is
                // always assigned on this path; the message is inserted as is.
                Log.WriteLine("Erro BeltaroEnviarLoteRps" + ex.Message);
                resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                   "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                   "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message +
                                   "</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }

            Log.WriteLine("RESPOSTA \n" + resposta);
        }

        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_beldavikws_rtc BeltaroCancelarNfse " + VERSAO);

            // These lookups run before the try, so an exception here, such as one from a null
            // Pedido, reaches the caller instead of becoming an E99 reply.
            string numeroNota = VerificaRetornaNumeroNota(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            // The key is the CNPJ, a dot and numeroNota, the same pattern SalvaArquivosControle
            // uses for its nNFSe-named file; for CNPJ c and numeroNota 15 it is c.15.
            string chave = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "." + numeroNota;

            string numeroRps = "";
            string serieRps = "";
            string chaveAcesso = "";
            string dataEmissao = "";
            string nNFSe = "";

            // When no control data is found, the service is not contacted and the reply is E99
            // naming the key.
            if (!ObterDados(chave, ref numeroRps, ref serieRps, ref chaveAcesso, ref dataEmissao, ref nNFSe))
            {
                resposta =
                      "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                      "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Arquivo [ " + chave + " ] não encontrado na pasta controle...!</Mensagem>" +
                      "<Correcao>Confira se o arquivo foi salvo na pasta controle em C: > Inetpub> Services > IntegradorNFSe > bin > controle.</Correcao>" +
                      "</MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
            else
            {
                try
                {
                    // Cria XML cancelamento
                    nfse_beldavikws_rtc_Evento.V1_00.TCEvento evento = ConverteCancelarEventoEnvio(envio, chaveAcesso);
                    // The access key from the control data goes into the event, which is then
                    // serialized and signed as in the send path.
                    string xmlCancelamentoAssinado = AssinaXml(SerializaXml(evento), certificado);

                    // Cancela NFSe
                    string respCancelar = Transmite(url, certificado, "POST", xmlCancelamentoAssinado, "Cancelar");

                    //Retorna Tag Return
                    string status = "";
                    XmlDocument conteudoReturn = ConteudoReturn_Status(respCancelar, ref status);

                    switch (status)
                    {
                        case "PROCESSADO_COM_SUCESSO":
                            // Numero is the nNFSe from the control data, and DataHora is the
                            // dhProc of the event built here, not a value from the service's
                            // reply.
                            resposta = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                   "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                   "<RetCancelamento><NfseCancelamento><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse>" +
                                   "<Numero>" + nNFSe + "</Numero></IdentificacaoNfse></InfPedidoCancelamento></Pedido>" +
                                   "<DataHora>" + evento.infEvento.dhProc + "</DataHora>" +
                                   "</Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
                            break;

                        default:
                            {
                                XmlNodeList MsgErro = conteudoReturn.GetElementsByTagName("MensagemErro");
                                ImprimeCampo(MsgErro, "MensagemErro");
                                resposta = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                       "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                       "<ListaMensagemRetorno><MensagemRetorno><Codigo>E90</Codigo><Mensagem>" + MsgErro[0].InnerText +
                                       "</Mensagem></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Erro BeltaroCancelarNfse" + ex.Message);
                    resposta = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                       "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                       "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message +
                                       "</Mensagem></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }

            Log.WriteLine("RESPOSTA \n" + resposta);
        }

        /// <summary>
        /// Signs the text returned by ConverteConsultarNfe with the same enveloped signature as the
        /// other requests.
        /// </summary>
        private static string MontaXmlConsultaNFeAssinado(string cnpj, string chaveAcesso, X509Certificate2 certificado)
        {
            return AssinaXml(ConverteConsultarNfe(cnpj, chaveAcesso), certificado);
        }

        private static string SerializaXml<T>(T objeto)
        {
            // Passing its own namespace table maps NAMESPACE to the empty prefix and stops
            // XmlSerializer from adding xsi and xsd declarations, so the root carries only xmlns.
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", NAMESPACE);

            XmlWriterSettings settings = new XmlWriterSettings();
            // StringWriter would declare utf-16; omitting the declaration leaves a bare root
            // element for AssinaXml to load.
            settings.OmitXmlDeclaration = true;

            StringWriter texto = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(texto, settings))
            {
                new XmlSerializer(typeof(T), NAMESPACE).Serialize(writer, objeto, namespaces);
            }
            // Read only after the writer is disposed, which flushes buffered output into texto.
            return texto.ToString();
        }

        private static string AssinaXml(string xml, X509Certificate2 certificado)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // PreserveWhitespace keeps the text exactly as serialized, so the digest is taken over
            // what is sent.
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);

            SignedXml signedXml = new SignedXml(doc);
            // GetRSAPrivateKey returns null for a certificate without an RSA private key, and
            // ComputeSignature then throws, which the send and cancel methods turn into E99.
            signedXml.SigningKey = certificado.GetRSAPrivateKey();

            // An empty URI signs the whole document. The enveloped transform leaves the Signature
            // element out of its own digest, then inclusive C14N without comments normalizes the
            // rest. No algorithm is set, so the library defaults apply.
            Reference reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);

            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            signedXml.KeyInfo = keyInfo;

            signedXml.ComputeSignature();
            // GetXml builds the Signature in another document, so it is imported before being
            // appended as the root's last child, e.g. <NFSe>...<Signature/></NFSe>.
            doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return doc.OuterXml;
        }

        // Mesmo conteúdo gravado com três nomes: por chave de acesso (protocolo), por RPS e por número da NFS-e
        private static void SalvaArquivosControle(string cnpj, string chaveAcesso, string numeroRps, string serieRps, string dataEmissao, string nNFSe)
        {
            // Four lines: 'number|series', access key, processing time and NFS-e number, each
            // ending with \n; for RPS 12 series A, the first line is '12|A'.
            string conteudo = numeroRps + "|" + serieRps + "\n" + chaveAcesso + "\n" + dataEmissao + "\n" + nNFSe + "\n";

            // The path is relative to the current directory. CreateDirectory does nothing when
            // controle already exists, and WriteAllText replaces files of the same name.
            Directory.CreateDirectory("controle");
            foreach (string chave in new string[] { chaveAcesso, numeroRps + "." + serieRps, nNFSe })
            {
                Log.WriteLine("Gravando arquivo: controle\\" + cnpj + "." + chave);
                File.WriteAllText("controle\\" + cnpj + "." + chave, conteudo);
            }
        }
    }
}
