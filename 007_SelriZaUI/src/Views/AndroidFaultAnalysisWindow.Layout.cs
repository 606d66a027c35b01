using System.Windows;
using System.Windows.Controls;

namespace SelriZa.UI.Views;

/// <summary>
/// The window's layout, built in code: the fault form (model, chipset, symptom, measurement,
/// current, PC mode, heat), the media evidence, the part-swap result, the buttons and the result
/// lists. Combo texts carry the words the analysis rules and form hints look for.
/// </summary>
public partial class AndroidFaultAnalysisWindow
{
    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;

        Title = "Android Ariza Analizi";
        Width = 1100;
        Height = 820;
        var root = new StackPanel { Margin = new Thickness(14) };

        txtModel = new TextBox();
        AddField(root, "Marka / Model", txtModel, txtModelRequired = Required());
        cmbChipset = Combo("Bilinmiyor", "Qualcomm Snapdragon", "MTK", "Samsung Exynos", "Unisoc (Spreadtrum)");
        AddField(root, "Islemci", cmbChipset, txtChipsetRequired = Required());
        cmbSymptom = Combo("Bilinmiyor", "Hiç açılmıyor", "Logo / Bootloop", "Şarj almıyor", "Görüntü yok", "Isınıyor", "Kamera açılmıyor",
            "Mikrofon / ses yok", "Dokunmatik çalışmıyor", "Şebeke / SIM / IMEI / Wi-Fi / Bluetooth", "Sensör / parmak izi", "Fastboot'ta kalıyor", "PC görüyor, açılmıyor");
        AddField(root, "Belirti", cmbSymptom, txtSymptomRequired = Required());
        cmbMeasurement = Combo("Bilinmiyor", "USB akım ölçer ile", "DC power supply ile", "Ölçüm yapılmadı");
        AddField(root, "Olcum Tipi", cmbMeasurement, txtMeasurementRequired = Required());
        cmbCurrent = Combo("Bilinmiyor", "0.00A", "0.01A", "0.03A", "0.06A", "0.10A", "0.30A", "1A ve üzeri", "Dalgalı / kararsız",
            "Cihaz açık — normal akım", "Cihaz açık — normal USB akımı", "USB normal — açılış belirsiz");
        AddField(root, "Akim", cmbCurrent, txtCurrentRequired = Required());
        cmbPcMode = Combo("Bilinmiyor", "Hiç görmüyor", "Qualcomm 9008 (EDL)", "MTK BROM", "MTK Preloader", "Fastboot", "ADB", "Samsung Download", "Android açık — ADB / MTP");
        AddField(root, "PC modu", cmbPcMode, txtPcModeRequired = Required());
        cmbHeat = Combo("Bilinmiyor", "Isınma yok", "CPU bölgesi", "PMIC bölgesi", "Şarj entegresi", "UFS / eMMC", "Baseband / RF");
        AddField(root, "Isinan bolge", cmbHeat, txtHeatRequired = Required());

        var tools = Buttons(root);
        AddButton(tools, "Olcum Defteri", BtnMeasurements_Click);
        AddButton(tools, "ADB / Log Bulgulari", BtnAdbEvidence_Click);
        AddButton(tools, "Kart Verisi", BtnOpenBoardData_Click);
        root.Children.Add(txtMeasurementStatus = new TextBlock { Text = "Olcum vakasi bagli degil" });
        root.Children.Add(txtAdbStatus = new TextBlock { Text = "ADB bulgusu bagli degil" });

        cmbMediaPurpose = Combo("Cihazin kendi kaniti", "Referans / egitim dosyasi");
        cmbMediaPurpose.SelectionChanged += MediaPurpose_Changed;
        AddField(root, "Medya amaci", cmbMediaPurpose, null);
        txtMediaPath = new TextBox { IsReadOnly = true };
        AddField(root, "Resim / video", txtMediaPath, null);
        var media = Buttons(root);
        btnSelectMedia = AddButton(media, "Medya Sec", BtnSelectMedia_Click);
        AddButton(media, "Medyadan Ipucu Al", BtnAnalyzeMediaHints_Click);
        root.Children.Add(txtMediaStatus = new TextBlock { TextWrapping = TextWrapping.Wrap });
        imgMediaPreview = new Image { MaxHeight = 220 };
        txtMediaPreviewFallback = new TextBlock { Text = "Onizleme yok", TextWrapping = TextWrapping.Wrap };
        brdMediaPreview = new Border { Margin = new Thickness(0, 4, 0, 4), Child = new StackPanel { Children = { imgMediaPreview, txtMediaPreviewFallback } } };
        root.Children.Add(brdMediaPreview);
        txtMediaObservation = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70 };
        AddField(root, "Gozlem", txtMediaObservation, txtObservationRequired = Required());
        cmbPartVerification = Combo("Parca degisimi denenmedi", "Parca degisti, sonuc belirsiz", "Saglam parca takildi, ariza suruyor", "Saglam parca takildi, ariza gecti");
        AddField(root, "Parca dogrulama", cmbPartVerification, null);

        var actions = Buttons(root);
        AddButton(actions, "Analiz Et", BtnAnalyze_Click);
        btnSendFeedback = AddButton(actions, "Geri Bildirim Gonder", BtnSendFeedback_Click);
        btnSendFeedback.IsEnabled = false;

        root.Children.Add(txtSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
        lstPossibleAreas = Results(root, "Olasi bolgeler");
        lstChecks = Results(root, "Kontrol sirasi");
        lstSeparation = Results(root, "Ayirt etme");
        lstWarnings = Results(root, "Uyarilar");
        lstBoardviewKeywords = Results(root, "Boardview anahtar kelimeleri");
        lstAiInterpretation = Results(root, "Yorum");
        root.Children.Add(txtServiceNote = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });

        foreach (var combo in new[] { cmbChipset, cmbSymptom, cmbMeasurement, cmbCurrent, cmbPcMode, cmbHeat, cmbMediaPurpose, cmbPartVerification })
            combo.SelectedIndex = 0;
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
    }

    private static ComboBox Combo(params string[] items)
    {
        var combo = new ComboBox();
        foreach (var item in items)
            combo.Items.Add(new ComboBoxItem { Content = item });
        return combo;
    }

    private static TextBlock Required() => new() { Text = "Zorunlu alan", Foreground = System.Windows.Media.Brushes.IndianRed, Visibility = Visibility.Collapsed };

    private static void AddField(Panel panel, string label, Control control, TextBlock? required)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
        panel.Children.Add(control);
        if (required != null)
            panel.Children.Add(required);
    }

    private static WrapPanel Buttons(Panel panel)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 4) };
        panel.Children.Add(row);
        return row;
    }

    private static Button AddButton(Panel panel, string text, RoutedEventHandler handler)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 0, 6, 6) };
        button.Click += handler;
        panel.Children.Add(button);
        return button;
    }

    private static ItemsControl Results(Panel panel, string title)
    {
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2) });
        var list = new ItemsControl();
        panel.Children.Add(list);
        return list;
    }
}
