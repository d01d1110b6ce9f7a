/*
 * Picks the interface language, translates Portuguese phrases into English or Spanish, and
 * rewrites text already on screen when the language changes. The language is resolved once, when
 * the class is first used, from a saved preference file or else the system UI culture. SetFromWeb
 * canonicalizes a requested language, saves it, and raises Changed only when it differs from the
 * current one. T and F look up a phrase in the table. Translate, the WPF half in L.Translate.cs,
 * walks an element's logical tree and remembers each control's Portuguese source text, so the same
 * control can be switched between languages any number of times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Norsania
{
    /// <summary>
    /// Camada mínima de i18n do Norsania Business para Windows.
    /// Idioma inicial: a preferência salva, senão o locale do sistema.
    /// Dicionários: interpolação só em F().
    /// </summary>
    public static partial class L
    {
        /// <summary>
        /// The per-user preference file holds one canonical code. Load reads it and SetFromWeb
        /// writes it. This initializer sits above Lang's on purpose: static field initializers run
        /// in text order, and Load reads this path. If it were moved below, Load would see null,
        /// File.Exists would return false, and the saved choice would be silently ignored.
        /// </summary>
        private static readonly string PrefPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Norsania", "idioma.txt");

        /// <summary>Código (en/pt-BR/es). Default: locale do sistema, senão pt-BR.</summary>
        public static string Lang { get; private set; } = Load();

        /// <summary>
        /// This event is raised only by SetFromWeb, after Lang already holds the new value, so
        /// handlers that call T or Translate get the new language. It is never raised for an
        /// invalid or unchanged request. Being static, it keeps its handlers' targets alive until
        /// they unsubscribe.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Maps any language tag to one of the three supported codes by prefix, or returns null.
        /// Examples: "PT_br\n" becomes "pt-BR", "pt-PT" also becomes "pt-BR", "en-US" becomes "en",
        /// "es-419" becomes "es", and "fr-FR", "" and null all become null.
        /// </summary>
        private static string Canon(string v)
        {
            // Null becomes empty, so it ends as null. Trim drops a trailing newline left in a
            // hand-edited file. The invariant lowercasing keeps the prefix tests independent of
            // the user's culture.
            v = (v ?? "").Trim().ToLowerInvariant();
            if (v.StartsWith("pt")) return "pt-BR";
            if (v.StartsWith("en")) return "en";
            if (v.StartsWith("es")) return "es";
            return null;
        }

        /// <summary>
        /// This runs exactly once, from Lang's initializer, during static initialization of L. The
        /// preference file wins, the system UI culture comes next, and Portuguese is the final
        /// default.
        /// </summary>
        private static string Load()
        {
            // Any I/O or permission error is swallowed. An exception escaping here would surface
            // as a TypeInitializationException on every later use of L, taking down all
            // translation.
            try
            {
                if (File.Exists(PrefPath))
                {
                    // File content that is not a supported code, such as "fr", does not stop the
                    // lookup. It falls through to the system culture below.
                    string v = Canon(File.ReadAllText(PrefPath));
                    if (v != null) return v;
                }
            }
            catch { }
            // Examples: a system culture of "es-MX" gives "es". A culture of "de-DE" canonicalizes
            // to null, so the result is "pt-BR".
            return Canon(CultureInfo.CurrentUICulture.Name) ?? "pt-BR";
        }

        /// <summary>Troca o idioma da interface e grava a preferência. Devolve false
        /// sem disparar nada se o idioma é inválido ou já é o pedido.</summary>
        public static bool SetFromWeb(string lang)
        {
            // Invalid input returns before the file is touched, so a bad request never overwrites
            // a good saved preference.
            string n = Canon(lang);
            if (n == null) return false;
            // The file is written even when the language is unchanged, so the saved value always
            // matches the last valid request. A failed write is ignored: the change still applies
            // in this session, but the next start falls back to the old file or the system
            // culture.
            try
            {
                // CreateDirectory also creates any missing parent folders, and does nothing if the
                // folder already exists. Without it, the first save on a fresh profile would fail.
                Directory.CreateDirectory(Path.GetDirectoryName(PrefPath));
                File.WriteAllText(PrefPath, n);
            }
            catch { }
            // Repeating the current language returns false with no event. This prevents a full
            // retranslation pass on every settings save.
            if (n == Lang) return false;
            // Lang is assigned before the event fires, so handlers observe the new language rather
            // than the old one.
            Lang = n;
            // This call is outside the try block, so an exception thrown by a handler propagates
            // to SetFromWeb's caller, after Lang and the file have already changed.
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Keys are the exact Portuguese strings as displayed, including tabs, newlines, leading
        /// spaces, ellipsis characters and access-key underscores. The default string comparer is
        /// ordinal and case-sensitive, so any difference in those characters means no match. The
        /// indexer syntax overwrites, so a repeated key silently keeps its last pair. Both
        /// translations must keep every {n} placeholder of their key: F formats the translated text
        /// with the caller's arguments, so a dropped placeholder loses the value and an extra index
        /// throws FormatException.
        /// </summary>
        static readonly Dictionary<string, (string en, string es)> Dict = new()
        {
            // Barra de ferramentas e Editar
            ["Recarregar"] = ("Reload", "Recargar"),
            ["Tela cheia (PDV)"] = ("Full screen (POS)", "Pantalla completa (PDV)"),
            ["Tela cheia (PDV)\tF11"] = ("Full screen (POS)\tF11", "Pantalla completa (PDV)\tF11"),
            ["Sair da tela cheia"] = ("Exit full screen", "Salir de pantalla completa"),
            ["Tela cheia. F11 para sair"] = ("Full screen. F11 to exit", "Pantalla completa. F11 para salir"),
            ["Imprimir"] = ("Print", "Imprimir"),
            ["Impressora térmica…"] = ("Thermal printer…", "Impresora térmica…"),
            ["Aumentar zoom"] = ("Zoom in", "Acercar"),
            ["Diminuir zoom"] = ("Zoom out", "Alejar"),
            ["Tamanho original"] = ("Actual size", "Tamaño original"),
            ["Sobre o Norsania Business"] = ("About Norsania Business", "Acerca de Norsania Business"),
            ["Conectando"] = ("Connecting", "Conectando"),

            // Chrome customizado da janela
            ["Mais opções"] = ("More options", "Más opciones"),
            ["Minimizar"] = ("Minimize", "Minimizar"),
            ["Maximizar"] = ("Maximize", "Maximizar"),
            ["Fechar"] = ("Close", "Cerrar"),

            // Diálogo Sobre
            ["Versão {0}"] = ("Version {0}", "Versión {0}"),

            // Telas de primário offline
            ["Servidor não configurado"] = ("Server not configured", "Servidor no configurado"),
            ["Conectando ao servidor Norsania…"] = ("Connecting to the Norsania server…", "Conectando al servidor Norsania…"),
            ["Abrindo o servidor da loja (sem internet)…"] = ("Opening the store server (no internet)…", "Abriendo el servidor de la tienda (sin internet)…"),
            ["Recarregando o Norsania…"] = ("Reloading Norsania…", "Recargando Norsania…"),
            ["Modo loja (sem internet)"] = ("Store mode (no internet)", "Modo tienda (sin internet)"),
            ["Sem conexão"] = ("Offline", "Sin conexión"),
            ["Online"] = ("Online", "En línea"),
            ["Servidor da loja ({0}). As vendas sincronizam com a central quando a internet voltar."] =
                ("Store server ({0}). Sales sync with the central server when the internet is back.",
                 "Servidor de la tienda ({0}). Las ventas se sincronizan con la central cuando vuelva internet."),
            ["{0} respondendo"] = ("{0} responding", "{0} respondiendo"),
            ["Servidor"] = ("Server", "Servidor"),
            ["Conexão restabelecida — voltando para a central"] =
                ("Connection restored — returning to the central server",
                 "Conexión restablecida — volviendo a la central"),
            ["Sem conexão com o servidor Norsania"] = ("No connection to the Norsania server", "Sin conexión con el servidor Norsania"),
            ["Não foi possível falar com o servidor. Assim que ele responder, o Norsania abre sozinho."] =
                ("Could not reach the server. As soon as it responds, Norsania opens by itself.",
                 "No se pudo comunicar con el servidor. Apenas responda, Norsania se abre solo."),
            ["O que verificar"] = ("What to check", "Qué revisar"),
            ["Se o cabo de rede ou o Wi-Fi deste computador está conectado."] =
                ("Whether this computer's network cable or Wi-Fi is connected.",
                 "Si el cable de red o el Wi-Fi de esta computadora está conectado."),
            ["Se outros sites abrem normalmente neste computador."] =
                ("Whether other websites open normally on this computer.",
                 "Si otros sitios abren con normalidad en esta computadora."),
            ["Se o problema continuar, fale com o suporte da Norsania ou com o responsável pela TI da loja."] =
                ("If the problem continues, contact Norsania support or the store's IT contact.",
                 "Si el problema continúa, hable con el soporte de Norsania o con el responsable de TI de la tienda."),
            ["Nova tentativa em 5 s"] = ("Retrying in 5 s", "Nuevo intento en 5 s"),
            ["Nova tentativa em 1 segundo"] = ("Retrying in 1 second", "Nuevo intento en 1 segundo"),
            ["Nova tentativa em {0} segundos"] = ("Retrying in {0} seconds", "Nuevo intento en {0} segundos"),
            ["_Tentar agora"] = ("_Try now", "_Intentar ahora"),
            ["Detalhe"] = ("Detail", "Detalle"),
            ["Verificando o servidor…"] = ("Checking the server…", "Verificando el servidor…"),
            ["Servidor respondeu. Abrindo o Norsania…"] = ("Server responded. Opening Norsania…", "El servidor respondió. Abriendo Norsania…"),
            ["Procurando o servidor da loja na rede…"] = ("Looking for the store server on the network…", "Buscando el servidor de la tienda en la red…"),
            ["Falha ao testar a conexão: {0}"] = ("Connection test failed: {0}", "Falló la prueba de conexión: {0}"),
            ["A conexão com o servidor caiu. Quando ele voltar, você continua de onde parou."] =
                ("The connection to the server dropped. When it is back, you continue where you left off.",
                 "Se cayó la conexión con el servidor. Cuando vuelva, continúa donde lo dejó."),
            ["O primeiro acesso precisa de internet"] = ("The first sign-in needs internet", "El primer acceso necesita internet"),
            ["O modo loja (sem internet) só funciona depois que alguém da empresa entrar uma vez com internet neste computador, com a assinatura em dia."] =
                ("Store mode (no internet) only works after someone from the company signs in once with internet on this computer, with the subscription up to date.",
                 "El modo tienda (sin internet) solo funciona después de que alguien de la empresa entre una vez con internet en esta computadora, con la suscripción al día."),
            ["O servidor da loja também não respondeu. Confira se o computador do servidor da loja está ligado e na mesma rede deste computador."] =
                ("The store server did not respond either. Check that the store server computer is on and on the same network as this computer.",
                 "El servidor de la tienda tampoco respondió. Revise que la computadora del servidor de la tienda esté encendida y en la misma red que esta computadora."),
            ["Procurando o servidor da loja na rede. Se ele responder, o Norsania abre nele e as vendas sincronizam quando a internet voltar."] =
                ("Looking for the store server on the network. If it responds, Norsania opens on it and sales sync when the internet is back.",
                 "Buscando el servidor de la tienda en la red. Si responde, Norsania se abre en él y las ventas se sincronizan cuando vuelva internet."),
            [" Assim que ele responder, o Norsania abre sozinho."] =
                (" As soon as it responds, Norsania opens by itself.",
                 " Apenas responda, Norsania se abre solo."),

            // Verificação de erros silenciosos
            ["Este computador está sem rede."] = ("This computer has no network.", "Esta computadora está sin red."),
            ["Sem conexão de rede"] = ("No network connection", "Sin conexión de red"),
            ["O endereço do servidor não foi encontrado. A internet ou o DNS da rede podem estar fora do ar."] =
                ("The server address was not found. The internet or the network DNS may be down.",
                 "No se encontró la dirección del servidor. Internet o el DNS de la red pueden estar caídos."),
            ["Nome do servidor não encontrado"] = ("Server name not found", "Nombre del servidor no encontrado"),
            ["O servidor Norsania não respondeu."] = ("The Norsania server did not respond.", "El servidor Norsania no respondió."),
            ["Servidor inacessível"] = ("Server unreachable", "Servidor inaccesible"),
            ["O servidor demorou demais para responder."] = ("The server took too long to respond.", "El servidor tardó demasiado en responder."),
            ["Tempo esgotado"] = ("Timed out", "Tiempo agotado"),
            ["A conexão não é segura: o certificado do servidor não é válido. Confira a data e a hora do Windows; se estiverem certas, fale com o suporte."] =
                ("The connection is not secure: the server certificate is not valid. Check the Windows date and time; if they are right, contact support.",
                 "La conexión no es segura: el certificado del servidor no es válido. Revise la fecha y la hora de Windows; si están bien, hable con el soporte."),
            ["Certificado HTTPS inválido"] = ("Invalid HTTPS certificate", "Certificado HTTPS no válido"),
            ["O servidor está em manutenção ou reiniciando."] = ("The server is under maintenance or restarting.", "El servidor está en mantenimiento o reiniciándose."),
            ["O servidor recusou a abertura do aplicativo."] = ("The server refused to open the app.", "El servidor rechazó la apertura de la aplicación."),
            ["Não foi possível iniciar o Norsania"] = ("Norsania could not start", "No se pudo iniciar Norsania"),
            ["Ocorreu um erro ao abrir o aplicativo. Feche e abra o Norsania novamente."] =
                ("An error occurred while opening the app. Close and open Norsania again.",
                 "Ocurrió un error al abrir la aplicación. Cierre y abra Norsania de nuevo."),
            ["Endereço do servidor inválido"] = ("Invalid server address", "Dirección del servidor no válida"),
            ["Este computador está configurado com um endereço de servidor que o Norsania não aceita. Peça ao responsável pela TI para corrigir a configuração."] =
                ("This computer is set up with a server address Norsania does not accept. Ask your IT contact to fix the configuration.",
                 "Esta computadora está configurada con una dirección de servidor que Norsania no acepta. Pida al responsable de TI que corrija la configuración."),
            ["O componente de navegação do Windows (WebView2) não iniciou. Feche outros programas e abra o Norsania novamente."] =
                ("The Windows browsing component (WebView2) did not start. Close other programs and open Norsania again.",
                 "El componente de navegación de Windows (WebView2) no se inició. Cierre otros programas y abra Norsania de nuevo."),
            ["Falta um componente do Windows"] = ("A Windows component is missing", "Falta un componente de Windows"),
            ["O Norsania Business usa o Microsoft Edge WebView2 Runtime, que não foi encontrado neste computador. Ele é gratuito e da Microsoft. Instale e abra o Norsania novamente."] =
                ("Norsania Business uses the Microsoft Edge WebView2 Runtime, which was not found on this computer. It is free and from Microsoft. Install it and open Norsania again.",
                 "Norsania Business usa Microsoft Edge WebView2 Runtime, que no se encontró en esta computadora. Es gratuito y de Microsoft. Instálelo y abra Norsania de nuevo."),
            ["Página oficial: {0}"] = ("Official page: {0}", "Página oficial: {0}"),
            ["Baixar o WebView2 Runtime"] = ("Download WebView2 Runtime", "Descargar WebView2 Runtime"),
            ["Abrir novamente"] = ("Open again", "Abrir de nuevo"),
            ["O Norsania precisa ser aberto novamente"] = ("Norsania needs to be opened again", "Norsania necesita abrirse de nuevo"),
            ["O componente de navegação do Windows foi encerrado inesperadamente. Nenhum dado fica neste computador: tudo está salvo no servidor."] =
                ("The Windows browsing component closed unexpectedly. No data stays on this computer: everything is saved on the server.",
                 "El componente de navegación de Windows se cerró inesperadamente. Ningún dato queda en esta computadora: todo está guardado en el servidor."),

            // Navegação e downloads
            ["Este link abre um site fora do Norsania:\n\n{0}\n\nAbrir no navegador padrão do Windows?"] =
                ("This link opens a site outside Norsania:\n\n{0}\n\nOpen it in the default Windows browser?",
                 "Este enlace abre un sitio fuera de Norsania:\n\n{0}\n\n¿Abrir en el navegador predeterminado de Windows?"),
            ["Abrir link externo"] = ("Open external link", "Abrir enlace externo"),
            ["Por segurança, o Norsania Business não baixa arquivos do tipo \"{0}\"."] =
                ("For security, Norsania Business does not download \"{0}\" files.", "Por seguridad, Norsania Business no descarga archivos del tipo \"{0}\"."),
            ["Download bloqueado"] = ("Download blocked", "Descarga bloqueada"),
            ["Salvar arquivo"] = ("Save file", "Guardar archivo"),
            ["Arquivo (*{0})|*{0}|Todos os arquivos (*.*)|*.*"] =
                ("File (*{0})|*{0}|All files (*.*)|*.*", "Archivo (*{0})|*{0}|Todos los archivos (*.*)|*.*"),
            ["Todos os arquivos (*.*)|*.*"] = ("All files (*.*)|*.*", "Todos los archivos (*.*)|*.*"),
            ["Arquivo salvo: {0}"] = ("File saved: {0}", "Archivo guardado: {0}"),
            ["O download não foi concluído"] = ("The download did not finish", "La descarga no se completó"),
            ["Ocorreu um erro inesperado no Norsania Business.\n\n{0}\n\nOs detalhes foram gravados em %LOCALAPPDATA%\\Norsania\\erros.log."] =
                ("An unexpected error occurred in Norsania Business.\n\n{0}\n\nThe details were saved to %LOCALAPPDATA%\\Norsania\\erros.log.",
                 "Ocurrió un error inesperado en Norsania Business.\n\n{0}\n\nLos detalles se guardaron en %LOCALAPPDATA%\\Norsania\\erros.log."),
            ["não encontrado"] = ("not found", "no encontrado"),
            ["não configurado"] = ("not configured", "no configurado"),
            ["nenhum (o primeiro acesso precisa de internet)"] = ("none (the first sign-in needs internet)", "ninguno (el primer acceso necesita internet)"),

            // Janela Sobre
            ["Norsania Business para Windows\nVersão {0}\n\n"] =
                ("Norsania Business for Windows\nVersion {0}\n\n", "Norsania Business para Windows\nVersión {0}\n\n"),
            ["Servidor: {0}\n"] = ("Server: {0}\n", "Servidor: {0}\n"),
            ["Configuração do servidor: {0}\n"] = ("Server configuration: {0}\n", "Configuración del servidor: {0}\n"),
            ["Modo loja (sem internet): {0}\n"] = ("Store mode (no internet): {0}\n", "Modo tienda (sin internet): {0}\n"),
            ["Servidor da loja conhecido: {0}\n"] = ("Known store server: {0}\n", "Servidor de la tienda conocido: {0}\n"),
            ["Preferências: {0}\n\n"] = ("Preferences: {0}\n\n", "Preferencias: {0}\n\n"),
            ["Atalhos\nF11: tela cheia (PDV)\nF5: recarregar\nCtrl+P: imprimir\nCtrl+Shift+P: impressora térmica\nCtrl+= e Ctrl+-: zoom\nCtrl+0: tamanho original\n\n"] =
                ("Shortcuts\nF11: full screen (POS)\nF5: reload\nCtrl+P: print\nCtrl+Shift+P: thermal printer\nCtrl+= and Ctrl+-: zoom\nCtrl+0: actual size\n\n",
                 "Atajos\nF11: pantalla completa (PDV)\nF5: recargar\nCtrl+P: imprimir\nCtrl+Shift+P: impresora térmica\nCtrl+= y Ctrl+-: zoom\nCtrl+0: tamaño original\n\n"),

            // Tela de revisão
            ["Uma plataforma. Toda a sua empresa."] =
                ("One platform. Your whole business.", "Una plataforma. Toda su empresa."),

            // Mensagens de erro
            ["O endereço respondeu, mas não é o servidor da loja."] =
                ("The address responded, but it is not the store server.", "La dirección respondió, pero no es el servidor de la tienda."),
            ["O servidor respondeu HTTP {0}. Ele pode estar em manutenção."] =
                ("The server responded HTTP {0}. It may be under maintenance.", "El servidor respondió HTTP {0}. Puede estar en mantenimiento."),
            ["O endereço respondeu, mas não é um servidor Norsania."] =
                ("The address responded, but it is not a Norsania server.", "La dirección respondió, pero no es un servidor Norsania."),
            ["Tempo esgotado ao contatar o servidor."] = ("Timed out contacting the server.", "Tiempo agotado al contactar el servidor."),
            ["Certificado HTTPS do servidor não é confiável neste computador."] =
                ("The server's HTTPS certificate is not trusted on this computer.", "El certificado HTTPS del servidor no es confiable en esta computadora."),
            ["Não foi possível alcançar o servidor pela rede."] =
                ("Could not reach the server over the network.", "No se pudo alcanzar el servidor por la red."),

            // Diálogo de impressora térmica
            ["Impressora térmica"] = ("Thermal printer", "Impresora térmica"),
            ["Impressora térmica (ESC/POS)"] = ("Thermal printer (ESC/POS)", "Impresora térmica (ESC/POS)"),
            ["O comprovante sai direto na impressora, sem a janela de impressão. Para impressoras USB, instale o driver do fabricante ou o driver \"Generic / Text Only\"."] =
                ("The receipt prints straight to the printer, with no print dialog. For USB printers, install the manufacturer's driver or the \"Generic / Text Only\" driver.",
                 "El comprobante sale directo en la impresora, sin la ventana de impresión. Para impresoras USB, instale el driver del fabricante o el driver \"Generic / Text Only\"."),
            ["Abrir a gaveta nas vendas em dinheiro"] = ("Open the drawer on cash sales", "Abrir el cajón en ventas en efectivo"),
            ["IP da impressora de rede"] = ("Network printer IP", "IP de la impresora de red"),
            ["Sem acentos"] = ("No accents", "Sin acentos"),
            ["Página de código"] = ("Code page", "Página de códigos"),
            ["Imprimir teste"] = ("Print test", "Imprimir prueba"),

            // Impressoras de rede
            ["Procurando impressoras…"] = ("Looking for printers…", "Buscando impresoras…"),
            [" (padrão do Windows)"] = (" (Windows default)", " (predeterminada de Windows)"),
            ["Rede"] = ("Network", "Red"),
            ["Nenhuma impressora instalada. Instale o driver da impressora ou adicione uma impressora de rede."] =
                ("No printers installed. Install the printer driver or add a network printer.", "Ninguna impresora instalada. Instale el driver de la impresora o agregue una impresora de red."),
            ["Porta inválida. Use 9100 (ou de 9100 a 9119)."] = ("Invalid port. Use 9100 (or 9100 to 9119).", "Puerto no válido. Use 9100 (o de 9100 a 9119)."),
            ["IP inválido. Use um IP da rede local, por exemplo 192.168.0.50."] =
                ("Invalid IP. Use a local network IP, for example 192.168.0.50.", "IP no válida. Use una IP de la red local, por ejemplo 192.168.0.50."),
            ["Limite de 8 impressoras de rede."] = ("Limit of 8 network printers.", "Límite de 8 impresoras de red."),
            ["Impressora de rede adicionada. Clique em Salvar."] = ("Network printer added. Click Save.", "Impresora de red agregada. Haga clic en Guardar."),
            ["Impressora salva neste computador."] = ("Printer saved on this computer.", "Impresora guardada en esta computadora."),
            ["Não foi possível salvar: {0}"] = ("Could not save: {0}", "No se pudo guardar: {0}"),
            ["Escolha uma impressora na lista."] = ("Choose a printer from the list.", "Elija una impresora de la lista."),
            ["Enviando o teste…"] = ("Sending the test…", "Enviando la prueba…"),
            ["Teste enviado. Se os acentos saírem errados, troque a página de código."] =
                ("Test sent. If accents print wrong, change the code page.", "Prueba enviada. Si los acentos salen mal, cambie la página de códigos."),

            ["Salvar"] = ("Save", "Guardar"),
            ["Cancelar"] = ("Cancel", "Cancelar"),
            ["Impressora"] = ("Printer", "Impresora"),
            ["Largura do papel"] = ("Paper width", "Ancho del papel"),
            ["Fonte"] = ("Font", "Fuente"),
            ["Adicionar"] = ("Add", "Agregar"),
            ["Porta"] = ("Port", "Puerto"),
            ["Papel"] = ("Paper", "Papel"),
            ["CP860 (português)"] = ("CP860 (Portuguese)", "CP860 (portugués)"),
            ["CP850 (multilíngue)"] = ("CP850 (multilingual)", "CP850 (multilingüe)"),
        };

        /// <summary>Devolve a string do idioma atual, ou a chave PT.</summary>
        public static string T(string pt)
        {
            // Portuguese needs no lookup, because the key itself is the display text. A phrase
            // missing from the table is returned unchanged in every language. Examples:
            // T("Fechar") gives "Close" in en and "Cerrar" in es, while an unlisted phrase comes
            // back as written.
            if (Lang == "pt-BR" || !Dict.TryGetValue(pt, out var e)) return pt;
            // Lang only ever holds one of the three canonical codes, so anything other than "en"
            // here is "es".
            return Lang == "en" ? e.en : e.es;
        }

        /// <summary>
        /// The template is translated first and the arguments are inserted afterwards, so arguments
        /// are never translated themselves. Numbers and dates follow the thread's CurrentCulture,
        /// not Lang. Example: F("Nova tentativa em {0} segundos", 3) with Lang "en" gives "Retrying
        /// in 3 seconds".
        /// </summary>
        public static string F(string pt, params object[] args) =>
            string.Format(CultureInfo.CurrentCulture, T(pt), args);
    }
}
