/*
 * The thermal printer dialog (Ctrl+Shift+P, menu "Impressora térmica"). It lists the Windows
 * queues and the saved network printers under the ids PrinterBridge gives the page, edits
 * PrinterConfig (printer, paper, font, code page, cash drawer), adds a network printer, sends a
 * short ESC/POS test receipt through PrinterTransport and saves the config on this computer.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Norsania;

public partial class PrinterSettingsWindow : Window
{
    readonly PrinterConfig config = PrinterConfig.Load();

    public PrinterSettingsWindow()
    {
        InitializeComponent();
        L.Translate(this);
        Select(PaperBox, config.PaperWidth.ToString());
        Select(FontBox, config.Font);
        Select(CodePageBox, config.CodePage);
        DrawerCheck.IsChecked = config.OpenDrawer;
        Loaded += async (_, _) => await ListPrintersAsync();
    }

    async Task ListPrintersAsync()
    {
        StatusText.Text = L.T("Procurando impressoras…");
        var windows = new List<PrinterTransport.WindowsPrinter>();
        string status = "";
        try
        {
            // winspool can take a while on a network with shared printers.
            windows = await Task.Run(PrinterTransport.ListWindowsPrinters);
        }
        catch (PrinterException ex)
        {
            status = ex.Message;
        }
        foreach (var p in windows)
            AddPrinter("win:" + p.Name, p.IsDefault ? p.Name + L.T(" (padrão do Windows)") : p.Name);
        foreach (var n in config.NetworkPrinters)
            AddNetwork(n.Host, n.Port);
        Select(PrinterList, config.PrinterId);
        if (status.Length == 0 && PrinterList.Items.Count == 0)
            status = L.T("Nenhuma impressora instalada. Instale o driver da impressora ou adicione uma impressora de rede.");
        StatusText.Text = status;
    }

    void AddPrinter(string id, string text) => PrinterList.Items.Add(new ComboBoxItem { Tag = id, Content = text });

    void AddNetwork(string host, int port) => AddPrinter($"net:{host}:{port}", $"{L.T("Rede")} {host}:{port}");

    static void Select(ComboBox box, string tag)
        => box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == tag);

    static string Selected(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// Copies the form into the config. With no printer selected (the saved one is not in the list,
    /// or the list has not loaded yet) the saved printer stays.
    /// </summary>
    void Apply()
    {
        config.PrinterId = Selected(PrinterList) is { Length: > 0 } printer ? printer : config.PrinterId;
        config.PaperWidth = Selected(PaperBox) == "58" ? 58 : 80;
        config.Font = Selected(FontBox) is { Length: > 0 } font ? font : "A";
        config.CodePage = Selected(CodePageBox) is { Length: > 0 } codePage ? codePage : "CP860";
        config.OpenDrawer = DrawerCheck.IsChecked == true;
    }

    void OnAddNetworkClick(object sender, RoutedEventArgs e)
    {
        var host = IpBox.Text.Trim();
        if (!PrinterTarget.PrivateIPv4(host))
        {
            StatusText.Text = L.T("IP inválido. Use um IP da rede local, por exemplo 192.168.0.50.");
            return;
        }
        if (!int.TryParse(PortBox.Text.Trim(), out var port) || !PrinterTarget.PortOk(port))
        {
            StatusText.Text = L.T("Porta inválida. Use 9100 (ou de 9100 a 9119).");
            return;
        }
        var id = $"net:{host}:{port}";
        if (!config.NetworkPrinters.Any(n => n.Host == host && n.Port == port))
        {
            if (config.NetworkPrinters.Count >= PrinterConfig.MaxNetworkPrinters)
            {
                StatusText.Text = L.T("Limite de 8 impressoras de rede.");
                return;
            }
            config.NetworkPrinters.Add(new NetworkPrinter { Host = host, Port = port });
            AddNetwork(host, port);
        }
        Select(PrinterList, id);
        StatusText.Text = L.T("Impressora de rede adicionada. Clique em Salvar.");
    }

    async void OnTestClick(object sender, RoutedEventArgs e)
    {
        Apply();
        if (!PrinterTarget.TryParse(config.PrinterId, out var kind, out var value))
        {
            StatusText.Text = L.T("Escolha uma impressora na lista.");
            return;
        }
        TestButton.IsEnabled = false;
        StatusText.Text = L.T("Enviando o teste…");
        var bytes = TestReceipt(config);
        try
        {
            // The same route as PrinterBridge.PrintAsync.
            await PrinterTransport.SendAsync(kind, value, bytes, "Norsania - teste");
            StatusText.Text = L.T("Teste enviado. Se os acentos saírem errados, troque a página de código.");
        }
        catch (PrinterException ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// ESC/POS: initialize, code page (ESC t: 3 = PC860, 2 = PC850), font (ESC M), a few accented
    /// lines in that code page, or without accents, then feed and a partial cut (GS V 1).
    /// </summary>
    static byte[] TestReceipt(PrinterConfig cfg)
    {
        var text = "Norsania Business\nTeste de impressão\nAção, coração, pão, avó, café, três\n" +
                   $"Papel {cfg.PaperWidth} mm, fonte {cfg.Font}, {cfg.CodePage}\n";
        var bytes = new List<byte> { 0x1B, 0x40 };
        Encoding encoding;
        if (cfg.CodePage == "none")
        {
            text = new string(text.Normalize(NormalizationForm.FormD)
                .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                .ToArray());
            encoding = Encoding.ASCII;
        }
        else
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            encoding = Encoding.GetEncoding(cfg.CodePage == "CP850" ? 850 : 860);
            bytes.AddRange(new byte[] { 0x1B, 0x74, (byte)(cfg.CodePage == "CP850" ? 2 : 3) });
        }
        bytes.AddRange(new byte[] { 0x1B, 0x4D, (byte)(cfg.Font == "B" ? 1 : 0) });
        bytes.AddRange(encoding.GetBytes(text));
        bytes.AddRange(new byte[] { 0x0A, 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x01 });
        return bytes.ToArray();
    }

    void OnSaveClick(object sender, RoutedEventArgs e)
    {
        Apply();
        try
        {
            config.Save();
            StatusText.Text = L.T("Impressora salva neste computador.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = L.F("Não foi possível salvar: {0}", ex.Message);
        }
    }

    void OnCancelClick(object sender, RoutedEventArgs e) => Close();
}
