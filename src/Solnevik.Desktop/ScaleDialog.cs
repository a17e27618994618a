/*
 * Links a Solnevik register's product catalogue to a networked scale. It finds the scale, reads
 * both catalogues into a checkable preview, sends the chosen products and walks the user through a
 * label check before auto-sync can be switched on. Initialization and the find, read, send and
 * verify actions all run through Guard, which sets busy, disables controls, and turns a failure
 * into a status message and a diagnostic log entry. Initialize fills the shared state (catalogue,
 * preview, hardwareAddress and the verification flags), ReadScale replaces it, Send and
 * VerifyLabel consume it, and SaveSettings persists it after each change. Editing the address,
 * folder or template clears the preview and checks, so stale rows are never sent.
 */
using System.Text.Json;
using Solnevik.Scale;

namespace Solnevik.Desktop;

internal sealed class ScaleDialog : Form
{
  /// <summary>
  /// Supplies the Solnevik catalogue. Every read goes through ReadSolnevik, which validates the
  /// result again whatever the delegate is.
  /// </summary>
  private readonly Func<Task<ScaleCatalogue>> readCatalogue;
  /// <summary>
  /// When set, replaces ScaleWorker.Run in RunWorker. The calls here pass "preview" or "apply" as
  /// the action.
  /// </summary>
  private readonly Func<string, ScaleCatalogue, ScalePreview[]?, Task<WorkerResponse>>? exchange;
  /// <summary>
  /// Sends a named command and its payload to the Solnevik page. When it is null, reservations and
  /// confirmations throw, ReportInventory does nothing, and VerifyLabel refuses to start.
  /// </summary>
  private readonly Func<string, object, Task>? writePage;
  private readonly AppOptions options;
  /// <summary>
  /// Null means RunWorker's search uses ScaleNetworkDiscovery.Find.
  /// </summary>
  private readonly Func<CancellationToken, Task<string[]>>? discover;
  /// <summary>
  /// Returns the hardware identity reported at an IP. It is never null after construction, because
  /// the constructor falls back to ScaleNetworkDiscovery.Identity.
  /// </summary>
  private readonly Func<string, CancellationToken, Task<string>> identity;
  /// <summary>
  /// Identity of the scale that the checks and auto-sync belong to. A manual edit of the address
  /// clears it, and ReadScale sets it only after the scale answers the identity probe.
  /// </summary>
  private string? hardwareAddress;
  private readonly Button find = MainWindow.CreateActionButton("1. Найти весы");
  private readonly Button cancelFind = MainWindow.CreateActionButton("Остановить поиск");
  private readonly ComboBox found = new() { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Найденные весы", Visible = false };
  private readonly Button verifyLabel = MainWindow.CreateActionButton("3. Проверить этикетку");
  /// <summary>
  /// Token source of the running search, kept so the stop button can cancel it. It is null outside
  /// FindScales.
  /// </summary>
  private CancellationTokenSource? finding;
  /// <summary>
  /// The single item left by a send in which every item was verified. VerifyLabel prefers it over
  /// the checked rows. InvalidatePreview clears it, so any connection change needs a new send.
  /// </summary>
  private ScalePreview? labelCandidate;
  private readonly TextBox address = new() { Width = 180, AccessibleName = "IP-адрес весов" };
  private readonly TextBox folder = new() { Width = 470, ReadOnly = true, AccessibleName = "Папка RLS1000" };
  private readonly Label status = new()
  {
    AutoSize = true,
    MaximumSize = new Size(820, 0),
    Text = "Настройте связь один раз. Исходный TXP повторно выбирать не нужно.",
  };
  private readonly ListView list = new()
  {
    Dock = DockStyle.Fill,
    View = View.Details,
    CheckBoxes = true,
    FullRowSelect = true,
    HideSelection = false,
    AccessibleName = "Товары для отправки",
  };
  private readonly Button read = MainWindow.CreateActionButton("Прочитать весы");
  private readonly Button send = MainWindow.CreateActionButton("Отправить выбранные");
  private readonly Button choose = MainWindow.CreateActionButton("Папка RLS1000…");
  private readonly CheckBox autoSync = new()
  {
    AutoSize = true,
    Text = "Автоматически отправлять товары для этикеток и изменения цен с этой кассы",
  };
  private readonly CheckBox labelChecked = new()
  {
    AutoSize = true,
    Text = "Проверил новую этикетку: название, цена, вес и сканирование верны",
  };
  private readonly CheckBox newLabelChecked = new()
  {
    AutoSize = true,
    Text = "Проверил этикетку добавленного товара и его сканирование в Solnevik",
  };
  private readonly ComboBox label = new()
  {
    Width = 260,
    DropDownStyle = ComboBoxStyle.DropDownList,
    AccessibleName = "Этикетка новых товаров",
  };
  /// <summary>
  /// Catalogue that the preview, the settings and the consistency checks in Send and VerifyLabel
  /// are compared against.
  /// </summary>
  private ScaleCatalogue? catalogue;
  /// <summary>
  /// Rows from the last successful preview. The array is emptied whenever the connection, template
  /// or an action fails, which also disables sending.
  /// </summary>
  private ScalePreview[] preview = [];
  private ScaleSettings? settings;
  /// <summary>
  /// True while a guarded action runs. Guard ignores new clicks and closing the form is refused.
  /// </summary>
  private bool busy;
  /// <summary>
  /// Records that a label actually passed verification, so the label checkbox cannot be ticked by
  /// hand without one. Its partner below does the same for new-item labels.
  /// </summary>
  private bool hadVerifiedItem;
  private bool hadVerifiedNewItem;
  /// <summary>
  /// Suppresses the change handlers while Initialize fills controls from saved settings, so
  /// restoring values does not reset checks or save settings.
  /// </summary>
  private bool loading;
  /// <summary>
  /// Stays false until Initialize succeeds. Until then the connection controls stay disabled,
  /// including when Initialize throws.
  /// </summary>
  private bool initialized;
  /// <summary>
  /// Label id of the new item whose label was verified. ReadScale drops the new-label check when a
  /// new row would use a different id.
  /// </summary>
  private int verifiedNewLabelId;
  /// <summary>
  /// Snapshot of the address and folder used for the current preview. Send refuses to run if either
  /// has changed since then.
  /// </summary>
  private string previewAddress = "";
  private string previewFolder = "";
  private string SettingsFile => ScaleWorker.SettingsFile(options);

  /// <summary>
  /// Production path. Catalogues are read with the setup command. Page writes fail with an update
  /// prompt when the reply is not an object with "ok", and fail with the page's own message when
  /// "ok" is false. The null exchange and discover arguments select the real worker and discovery.
  /// </summary>
  internal ScaleDialog(MainWindow main, AppOptions options) : this(
    () => ReadPage(main, true),
    options,
    writePage: async (method, input) =>
    {
      var answer = await main.CallPage(method, input);
      if (answer is not { ValueKind: JsonValueKind.Object } response
        || !response.TryGetProperty("ok", out var ok))
        throw new InvalidDataException(
          "Обновите Solnevik: меню Solnevik → «Проверить обновления».");
      if (!ok.GetBoolean())
        throw new InvalidDataException(
          response.GetProperty("message").GetString());
    })
  {
  }

  /// <summary>
  /// Takes every collaborator as a delegate so each can be replaced, then builds the layout and
  /// wires the handlers.
  /// </summary>
  internal ScaleDialog(
    Func<Task<ScaleCatalogue>> readCatalogue,
    AppOptions options,
    Func<string, ScaleCatalogue, ScalePreview[]?, Task<WorkerResponse>>? exchange = null,
    Func<string, object, Task>? writePage = null,
    Func<CancellationToken, Task<string[]>>? discover = null,
    Func<string, CancellationToken, Task<string>>? identity = null)
  {
    this.readCatalogue = readCatalogue;
    this.options = options;
    this.exchange = exchange;
    this.writePage = writePage;
    this.discover = discover;
    this.identity = identity ?? ((ip, token)
      => ScaleNetworkDiscovery.Identity(options, ip, token));
    Text = "Solnevik · товары на весы";
    WindowFit.Apply(this, new Size(1000, 780), new Size(900, 680));
    StartPosition = FormStartPosition.CenterParent;
    Font = new Font("Segoe UI", 11F);
    BackColor = SystemColors.Control;
    var top = new FlowLayoutPanel
    {
      Dock = DockStyle.Top,
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      WrapContents = false,
      Padding = new Padding(12),
    };
    top.Controls.Add(new Label
    {
      AutoSize = true,
      Text = "Rongta RLS1100 · товары и этикетки. Подключите весы к роутеру кассы.",
    });
    var discovery = new FlowLayoutPanel { AutoSize = true };
    discovery.Controls.Add(find);
    discovery.Controls.Add(found);
    discovery.Controls.Add(cancelFind);
    cancelFind.Visible = false;
    top.Controls.Add(discovery);
    // This local panel shadows the address field, which is why the text box is reached as
    // this.address in the rest of the constructor.
    var address = new FlowLayoutPanel { AutoSize = true };
    address.Controls.Add(new Label
    {
      AutoSize = true,
      Text = "Адрес весов",
      Padding = new Padding(0, 7, 6, 0),
    });
    address.Controls.Add(this.address);
    address.Controls.Add(read);
    top.Controls.Add(address);
    var advanced = new CheckBox
    {
      AutoSize = true,
      Text = "Дополнительные настройки",
    };
    top.Controls.Add(advanced);
    var location = new FlowLayoutPanel { AutoSize = true, Visible = false };
    location.Controls.Add(folder);
    location.Controls.Add(choose);
    top.Controls.Add(location);
    // The first entry maps to LabelId 0 ("as on the scale"). LabelId ignores the entry texts and
    // reads ScaleExchange.Labels at SelectedIndex - 1, so the visible names only match the id sent
    // if they line up with that array.
    label.Items.AddRange(["Как у товаров на весах",
      "A0", "A1", "B0", "B1", "C0", "C1", "D0", "D1", "E0", "E1"]);
    label.SelectedIndex = 0;
    var labels = new FlowLayoutPanel
    {
      AutoSize = true,
      Visible = false,
    };
    labels.Controls.Add(new Label
    {
      AutoSize = true,
      Text = "Этикетка новых товаров",
      Padding = new Padding(0, 7, 6, 0),
    });
    labels.Controls.Add(label);
    top.Controls.Add(labels);
    // One checkbox shows or hides both the folder row and the template row.
    advanced.CheckedChanged += (_, _)
      => location.Visible = labels.Visible = advanced.Checked;
    top.Controls.Add(status);
    // The report button reads the address lazily, so it uses whatever is typed when it is pressed.
    top.Controls.Add(ScaleConnectionReport.Button(this, options, ()
      => this.address.Text.Trim()));
    var bottom = new FlowLayoutPanel
    {
      Dock = DockStyle.Bottom,
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      WrapContents = false,
      Padding = new Padding(12),
    };
    labelChecked.Visible = newLabelChecked.Visible = false;
    bottom.Controls.Add(labelChecked);
    bottom.Controls.Add(newLabelChecked);
    var buttons = new FlowLayoutPanel { AutoSize = true };
    buttons.Controls.Add(send);
    buttons.Controls.Add(verifyLabel);
    bottom.Controls.Add(buttons);
    bottom.Controls.Add(autoSync);
    bottom.Controls.Add(new Label
    {
      AutoSize = true,
      MaximumSize = new Size(820, 0),
      Text = "Для одних весов выберите одну кассу. Solnevik должна оставаться открытой.",
    });
    list.Columns.Add("Товар в Solnevik", 245);
    list.Columns.Add("PLU", 65);
    list.Columns.Add("Код", 90);
    list.Columns.Add("На весах → Solnevik, ₸/кг", 200);
    list.Columns.Add("Проверка", 340);
    // The filling list is added before the docked panels, so WinForms docks the panels first and
    // the list takes only the space they leave.
    Controls.Add(list);
    Controls.Add(top);
    Controls.Add(bottom);
    // Each action goes through Guard, so only one runs at a time and its errors become status
    // text.
    read.Click += async (_, _) => await Guard(ReadScale);
    send.Click += async (_, _) => await Guard(Send);
    find.Click += async (_, _) => await Guard(FindScales);
    // Not guarded: Guard would ignore the click while busy, and stopping the search has to work
    // during FindScales.
    cancelFind.Click += (_, _) => finding?.Cancel();
    // Copying a found address into the box fires the address TextChanged handler, which clears the
    // identity, checks and preview.
    found.SelectedIndexChanged += (_, _) =>
    {
      if (found.SelectedItem is string value)
        this.address.Text = value;
    };
    verifyLabel.Click += async (_, _) => await Guard(VerifyLabel);
    // Choosing a folder resets checks and the preview before SuggestAddress reads RLS1000 files.
    // Any read failure leaves the address for the user to type.
    choose.Click += (_, _) =>
    {
      using var dialog = new FolderBrowserDialog
      {
        Description = "Выберите папку установленной RLS1000 (обычно C:\\RLS)",
        UseDescriptionForTitle = true,
      };
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      folder.Text = dialog.SelectedPath;
      ResetChecks();
      InvalidatePreview();
      try
      {
        SuggestAddress();
        status.Text = "Подключение изменено. Прочитайте весы заново.";
      }
      catch
      {
        status.Text = "Не удалось прочитать настройки RLS1000. Укажите IP-адрес вручную.";
      }
    };
    // A manual address change drops the known identity, because it may now point at another scale.
    // Outside loading, this also forces a fresh read.
    this.address.TextChanged += (_, _) =>
    {
      if (!loading)
      {
        hardwareAddress = null;
        ResetChecks();
        InvalidatePreview();
        status.Text = "Подключение изменено. Прочитайте весы заново.";
      }
    };
    // A template change invalidates only the new-item label check. The existing-item label check
    // is kept.
    label.SelectedIndexChanged += (_, _) =>
    {
      if (loading) return;
      hadVerifiedNewItem = false;
      newLabelChecked.Checked = false;
      InvalidatePreview();
      status.Text = "Шаблон изменён. Прочитайте весы заново.";
    };
    // Rows whose Problem is not empty cannot be checked, by the user or by code.
    list.ItemCheck += (_, e) =>
    {
      if (e.NewValue == CheckState.Checked
        && list.Items[e.Index].Tag is ScalePreview candidate
        && candidate.Problem != "")
        e.NewValue = CheckState.Unchecked;
    };
    // Unticking also turns off auto-sync. Ticking is refused unless a verification happened. If
    // saving throws, the tick is reverted, which runs this handler again and saves the unchecked
    // state.
    labelChecked.CheckedChanged += (_, _) =>
    {
      if (loading) return;
      if (!labelChecked.Checked) autoSync.Checked = false;
      if (labelChecked.Checked && !hadVerifiedItem)
      {
        labelChecked.Checked = false;
        return;
      }

      try
      {
        SaveSettings(labelChecked.Checked);
      }
      catch
      {
        labelChecked.Checked = false;
        status.Text = "Не удалось сохранить настройку. Повторите проверку этикетки после устранения ошибки диска.";
      }
    };
    // A verified new-item label implies the general label check. Setting labelChecked here fires
    // its own handler, which saves as well.
    newLabelChecked.CheckedChanged += (_, _) =>
    {
      if (loading) return;
      if (!newLabelChecked.Checked) autoSync.Checked = false;
      if (newLabelChecked.Checked && !hadVerifiedNewItem)
      {
        newLabelChecked.Checked = false;
        return;
      }
      if (newLabelChecked.Checked) labelChecked.Checked = true;
      try
      {
        SaveSettings(labelChecked.Checked);
      }
      catch
      {
        newLabelChecked.Checked = false;
        status.Text = "Не удалось сохранить проверку этикетки.";
      }
    };
    // Auto-sync can be switched on only with both label checks and a valid scale identity. A
    // failed save reverts it.
    autoSync.CheckedChanged += (_, _) =>
    {
      if (loading) return;
      if (autoSync.Checked
        && (!labelChecked.Checked || !newLabelChecked.Checked
        || !WeightReconnect.ValidIdentity(hardwareAddress)))
      {
        autoSync.Checked = false;
        return;
      }
      try
      {
        SaveSettings(labelChecked.Checked);
      }
      catch
      {
        autoSync.Checked = false;
        status.Text = "Не удалось сохранить автоотправку. Проверьте папку данных.";
      }
    };
    // Closing is blocked while busy, so an exchange with the scale or page is not abandoned
    // half-way.
    FormClosing += (_, e) =>
    {
      if (!busy) return;
      e.Cancel = true;
      status.Text = "Дождитесь завершения обмена. При обрыве Solnevik покажет, что удалось подтвердить.";
    };
    // Guard turns an Initialize failure into a status message. Initialized then stays false.
    Shown += async (_, _) => await Guard(Initialize);
    UpdateButtons();
  }

  /// <summary>
  /// The setup flag picks which page command is called. A missing or non-object reply, a false
  /// "ok", or a "catalogue" that deserializes to null all throw before ScaleExchange.Validate runs.
  /// </summary>
  internal static async Task<ScaleCatalogue> ReadPage(MainWindow main, bool setup = false)
  {
    var answer = await main.CallPage(setup ? "scaleSetupCatalogue" : "scaleCatalogueV2");
    if (answer is not { ValueKind: JsonValueKind.Object } response
      || !response.TryGetProperty("ok", out var ok))
      throw new InvalidDataException(
        "Откройте кассу и обновите Solnevik: меню Solnevik → «Проверить обновления».");
    if (!ok.GetBoolean())
      throw new InvalidDataException(response.GetProperty("message").GetString());
    var catalogue = JsonSerializer.Deserialize<ScaleCatalogue>(
      response.GetProperty("catalogue"), ScaleExchange.Json);
    if (catalogue is null) throw new InvalidDataException();
    ScaleExchange.Validate(catalogue);
    return catalogue;
  }

  private async Task<ScaleCatalogue> ReadSolnevik()
  {
    var result = await readCatalogue();
    ScaleExchange.Validate(result);
    return result;
  }

  /// <summary>
  /// Restores saved settings when they belong to the catalogue's shop. Otherwise it starts from the
  /// bundled driver folder and, if one matches this shop and device, the recorded weight
  /// connection.
  /// </summary>
  private async Task Initialize()
  {
    catalogue = await ReadSolnevik();
    settings = ScaleWorker.SettingsFor(options, catalogue.ShopId, catalogue.DeviceId);
    string? detectedAddress = null;
    loading = true;
    try
    {
    if (settings?.ShopId == catalogue.ShopId)
    {
      address.Text = settings.Address;
      folder.Text = settings.DriverDirectory;
      labelChecked.Checked = settings.LabelChecked;
      hadVerifiedItem = settings.LabelChecked;
      verifiedNewLabelId = settings.AcceptedNewLabelId;
      // The new-label check is restored only when the accepted id is one of ScaleExchange.Labels.
      newLabelChecked.Checked = hadVerifiedNewItem = settings.NewLabelChecked
        && ScaleExchange.Labels.Contains(verifiedNewLabelId);
      // IndexOf returns -1 for an unknown id, and +1 turns that into entry 0. A saved id equal to
      // Labels[2] selects entry 3, which LabelId maps back to Labels[2].
      label.SelectedIndex = Array.IndexOf(ScaleExchange.Labels, settings.LabelId) + 1;
      // Auto-sync is restored only if the saved identity is valid, device and prefix still match
      // the catalogue, and both checks were restored.
      autoSync.Checked = settings.AutoSync && WeightReconnect.ValidIdentity(
        settings.HardwareAddress) && settings.AutoDeviceId == catalogue.DeviceId
        && settings.AutoPrefix == catalogue.Prefix
        && labelChecked.Checked && newLabelChecked.Checked;
    }
    else
    {
      settings = null;
      folder.Text = RongtaBundle.Bundled;
      WeightConnection? device = null;
      // A connection record that cannot be read is ignored. The folder then stays on the bundled
      // one and the address stays empty.
      try
      {
        device = WeightConnection.ReadFor(options.DataDirectory,
          catalogue.ShopId, catalogue.DeviceId);
      }
      catch
      {
      }
      if (device?.ShopId == catalogue.ShopId && device.DeviceId == catalogue.DeviceId)
      {
        address.Text = device.Address;
        folder.Text = device.DriverDirectory;
        detectedAddress = device.HardwareAddress;
      }
    }
    }
    finally
    {
      loading = false;
    }

    hardwareAddress = settings?.HardwareAddress ?? detectedAddress;
    if (settings is not null)
    {
      // Empty saved values mean no auto-sync target was recorded. Because loading is already
      // false, clearing ticked boxes here fires their handlers, which turn off auto-sync and save.
      if (settings.AutoPrefix != "" && settings.AutoPrefix != catalogue.Prefix
        || settings.AutoDeviceId != "" && settings.AutoDeviceId != catalogue.DeviceId)
        ResetChecks();
    }
    status.Text = (WeightReconnect.ValidIdentity(hardwareAddress)
      ? "Используем уже подключённые весы. Нажмите «Прочитать весы». "
      : "Найдите весы и прочитайте каталог. ")
      + "Отправьте один товар и проверьте этикетку; затем можно включить автоотправку. Старые штрихкоды сохраняются.";
    // Guard's finally calls UpdateButtons next, which enables the connection controls.
    initialized = true;
  }

  /// <summary>
  /// Scans at most 20 top-level .RLS files. It skips files over 2,000,000 bytes and reads at most
  /// 10,000 lines of each. A tab-separated row counts when its first field is "Y" and its sixth
  /// field passes LocalAddress.
  /// </summary>
  private void SuggestAddress()
  {
    if (!Directory.Exists(folder.Text)) return;
    HashSet<string> devices = [];
    foreach (var file in Directory.EnumerateFiles(folder.Text, "*.RLS",
      SearchOption.TopDirectoryOnly).Take(20))
    {
      if (new FileInfo(file).Length > 2_000_000) continue;
      foreach (var line in File.ReadLines(file).Take(10000))
      {
        var fields = line.Split('\t');
        if (fields.Length >= 6 && fields[0] == "Y"
          && ScaleExchange.LocalAddress(fields[5]))
          devices.Add(fields[5]);
      }
    }
    // The set removes duplicates, so two files naming the same IP still give one address to fill
    // in. With no addresses, the box is left as it was.
    if (devices.Count == 1) address.Text = devices.Single();
    else if (devices.Count > 1)
      status.Text = "В RLS1000 несколько выбранных адресов: "
        + string.Join(", ", devices) + ". Укажите нужные весы.";
  }

  /// <summary>
  /// Also clears the label candidate, so a verification after any change needs a new send.
  /// </summary>
  private void InvalidatePreview()
  {
    preview = [];
    labelCandidate = null;
    list.Items.Clear();
    UpdateButtons();
  }

  /// <summary>
  /// Outside loading, unticking fires the checkbox handlers, which also turn off auto-sync and save
  /// the settings.
  /// </summary>
  private void ResetChecks()
  {
    hadVerifiedItem = hadVerifiedNewItem = false;
    labelChecked.Checked = newLabelChecked.Checked = false;
  }

  private int LabelId => label.SelectedIndex <= 0
    ? 0 : ScaleExchange.Labels[label.SelectedIndex - 1];

  /// <summary>
  /// Send needs a clean changed row. Verify needs either the sent candidate or a clean unchanged
  /// row. The connection controls additionally wait for initialization.
  /// </summary>
  private void UpdateButtons()
  {
    autoSync.Enabled = initialized && !busy && labelChecked.Checked
      && newLabelChecked.Checked && WeightReconnect.ValidIdentity(hardwareAddress);
    find.Enabled = found.Enabled = read.Enabled = choose.Enabled =
      address.Enabled = label.Enabled = initialized && !busy;
    send.Enabled = !busy && preview.Any(p => p.Problem == "" && p.Changed);
    labelChecked.Enabled = !busy && hadVerifiedItem;
    newLabelChecked.Enabled = !busy && hadVerifiedNewItem;
    verifyLabel.Enabled = !busy && (labelCandidate is not null
      || preview.Any(p => p.Problem == "" && !p.Changed));
  }

  /// <summary>
  /// A second click while busy is ignored. Cancellation keeps the preview. Any other error empties
  /// it, so rows from a failed exchange cannot be sent, and is logged with the trimmed address and
  /// the shown message.
  /// </summary>
  private async Task Guard(Func<Task> action)
  {
    if (busy) return;
    busy = true;
    UpdateButtons();
    try
    {
      await action();
    }
    catch (OperationCanceledException)
    {
      status.Text = "Поиск остановлен. Можно повторить или указать адрес весов вручную.";
    }
    catch (Exception error)
    {
      InvalidatePreview();
      status.Text = ScaleDiagnosticLog.Message(error,
        "Не удалось выполнить обмен с весами. Прочитайте весы заново перед повтором.");
      ScaleDiagnosticLog.Record(options.DataDirectory,
        "catalogue-setup", ScaleDiagnosticLog.Code(error),
        address.Text.Trim(), status.Text);
    }
    finally
    {
      busy = false;
      UpdateButtons();
    }
  }

  private async Task FindScales()
  {
    // A 60-second timeout or the stop button cancels the token. The OperationCanceledException
    // that follows is reported by Guard.
    using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
    finding = cancel;
    cancelFind.Visible = true;
    status.Text = "Ищем весы в локальной сети кассы. Каталог не изменяется…";
    try
    {
      var result = discover is null
        ? await ScaleNetworkDiscovery.Find(options, cancel.Token)
        : await discover(cancel.Token);
      found.Items.Clear();
      found.Items.AddRange(result);
      found.Visible = result.Length > 0;
      // A single result is selected at once, which fills the address box through
      // SelectedIndexChanged.
      if (result.Length == 1) found.SelectedIndex = 0;
      status.Text = result.Length switch
      {
        0 => "Весы не найдены. Проверьте питание и кабель к роутеру. Если адрес в другой подсети, укажите его вручную. Интернет для поиска не нужен.",
        1 => "Найден ответ весов. Нажмите «Прочитать весы», чтобы проверить каталог.",
        _ => "Найдено несколько весов. Выберите адрес нужных весов, затем прочитайте каталог.",
      };
    }
    finally
    {
      // The reference is cleared before the using disposes the source, so the stop button cannot
      // reach a disposed token source.
      finding = null;
      cancelFind.Visible = false;
    }
  }

  private async Task VerifyLabel()
  {
    // The candidate is picked in this order: the item from the last fully verified send, then the
    // first checked clean unchanged row, then the first clean unchanged row that
    // CanVerifyNewLabel.
    var candidate = labelCandidate
      ?? list.CheckedItems.Cast<ListViewItem>().Select(row => row.Tag as ScalePreview)
        .FirstOrDefault(c => c is not null && c.Problem == "" && !c.Changed)
      ?? preview.FirstOrDefault(p => p is { Problem: "", Changed: false,
        CanVerifyNewLabel: true });
    if (candidate is null || catalogue is null || writePage is null)
      throw new InvalidDataException(
        "Сначала отправьте один товар и дождитесь проверки чтением из весов.");
    // A specific template must match the candidate's label. "As on the scale" (0) accepts any.
    if (LabelId != 0 && candidate.LabelId != LabelId)
      throw new InvalidDataException(
        "Выбран другой шаблон. Отправьте новый товар с выбранной этикеткой и проверьте его.");
    // The catalogue is reread so the wizard works on current data. A change of shop, device or
    // prefix aborts.
    var current = await ReadSolnevik();
    if (current.ShopId != catalogue.ShopId || current.DeviceId != catalogue.DeviceId
      || current.Prefix != catalogue.Prefix)
      throw new InvalidDataException("Касса изменилась. Откройте настройку заново.");
    // The wizard's callback posts the check to the page and logs the start and success, or the
    // failure code with its HRESULT, before rethrowing to the wizard.
    using var wizard = new ScaleLabelDialog(current, candidate, async input =>
      {
        ScaleDiagnosticLog.Record(
          options.DataDirectory,
          "label-check", "started", address.Text.Trim());
        try
        {
          await writePage("checkScaleSetupLabel", input);
          ScaleDiagnosticLog.Record(
            options.DataDirectory,
            "label-check", "ok", address.Text.Trim());
        }
        catch (Exception error)
        {
          ScaleDiagnosticLog.Record(
            options.DataDirectory,
            "label-check", ScaleDiagnosticLog.Code(error),
            address.Text.Trim(),
            "page-bridge; hresult=0x" + error.HResult.ToString("X8"));
          throw;
        }
      });
    // The wizard is shown from a posted callback and awaited through this task. The asynchronous
    // continuations keep the rest of VerifyLabel from running inside that callback.
    var closed = new TaskCompletionSource<DialogResult>(
      TaskCreationOptions.RunContinuationsAsynchronously);
    BeginInvoke(() =>
    {
      try
      {
        closed.TrySetResult(wizard.ShowDialog(this));
      }
      catch (Exception error)
      {
        closed.TrySetException(error);
      }
    });
    // A wizard that does not return OK leaves every flag unchanged.
    if (await closed.Task != DialogResult.OK) return;
    // The scale must still be the same one before the verification is recorded.
    await CheckIdentity();
    hadVerifiedItem = true;
    labelChecked.Checked = true;
    // The new-item check and its label id are recorded only for a new or new-label-verifiable
    // candidate.
    if (candidate.IsNew || candidate.CanVerifyNewLabel)
    {
      hadVerifiedNewItem = true;
      verifiedNewLabelId = candidate.LabelId;
      newLabelChecked.Checked = true;
    }
    SaveSettings(true);
    status.Text = newLabelChecked.Checked
      ? "Этикетка проверена. Можно включить автоотправку с этой кассы."
      : "Этикетка проверена. Для автоотправки также отправьте один новый товар и проверьте его этикетку.";
  }

  /// <summary>
  /// The previous identity is captured before the await, so a concurrent change of hardwareAddress
  /// cannot affect the comparison passed to ScaleNetworkAccess.RequireIdentity.
  /// </summary>
  private async Task CheckIdentity()
  {
    var previous = hardwareAddress;
    var current = await identity(address.Text.Trim(), CancellationToken.None);
    ScaleNetworkAccess.RequireIdentity(previous, current);
  }

  /// <summary>
  /// The identity is checked before and after the exchange. Without an injected exchange, the
  /// worker gets settings built from the current controls, with accepted label id 0, auto-sync off
  /// and no auto device or prefix.
  /// </summary>
  private async Task<WorkerResponse> RunWorker(string action, ScaleCatalogue current,
    ScalePreview[]? approved = null)
  {
    await CheckIdentity();
    var response = exchange is null
      ? await ScaleWorker.Run(options,
        new ScaleSettings(current.ShopId, address.Text.Trim(), folder.Text,
          labelChecked.Checked, newLabelChecked.Checked, LabelId, 0, false,
          "", "", hardwareAddress),
        action, current, approved)
      : await exchange(action, current, approved);
    await CheckIdentity();
    await ReportInventory(writePage, current, response);
    return response;
  }

  /// <summary>
  /// Best effort: nothing is sent without a page writer, on a failed response or without inventory,
  /// and a failed report is ignored.
  /// </summary>
  internal static async Task ReportInventory(Func<string, object, Task>? writePage,
    ScaleCatalogue current, WorkerResponse response)
  {
    if (writePage is null || !response.Ok || response.Inventory is null) return;
    try
    {
      await writePage("reportScaleInventory", new
      {
        shopId = current.ShopId,
        deviceId = current.DeviceId,
        inventory = response.Inventory,
      });
    }
    catch
    {
    }
  }

  private async Task ReadScale()
  {
    InvalidatePreview();
    // Send turns the checkboxes off for its result rows, so they are turned back on here.
    list.CheckBoxes = true;
    var current = await ReadSolnevik();
    // A different shop, device or prefix invalidates earlier checks, including when no catalogue
    // was loaded yet.
    if (catalogue?.ShopId != current.ShopId || catalogue.DeviceId != current.DeviceId
      || catalogue.Prefix != current.Prefix)
      ResetChecks();
    var detectedAddress = await identity(address.Text.Trim(),
      CancellationToken.None);
    if (!WeightReconnect.ValidIdentity(detectedAddress))
      throw new InvalidDataException(
        "Весы не ответили на проверку устройства. Сверьте IP и подключение; сохраните отчёт.");
    // When this register already has a different scale recorded, answering No stops here with the
    // preview already cleared.
    var device = ScaleDeviceConnection.Read(options.DataDirectory,
      current.ShopId, current.DeviceId);
    if (device is not null && device.HardwareAddress != detectedAddress
      && MessageBox.Show(this,
        "Для этой кассы подключены другие весы. Использовать выбранные весы для товаров и получения веса? Получение веса потребуется подтвердить заново. Очереди и прежние настройки сохранятся.",
        "Сменить весы", MessageBoxButtons.YesNo) != DialogResult.Yes)
      return;
    // Switching to another physical scale resets the checks, because they were made on that other
    // scale.
    if (hardwareAddress != detectedAddress)
      ResetChecks();
    hardwareAddress = detectedAddress;
    catalogue = current;
    status.Text = "Читаем каталог из весов…";
    var result = await RunWorker("preview", catalogue);
    if (!result.Ok || result.Preview is null) throw new InvalidDataException(result.Message);
    // Existing scale items that still need a binding are reserved in Solnevik first. The catalogue
    // is then reread and the scale previewed again, so the rows reflect the saved bindings.
    var binding = result.Preview
      .Where(p => p.NeedsBinding && !p.IsNew && p.Problem == "").ToArray();
    if (binding.Length > 0)
    {
      if (writePage is null) throw new InvalidDataException("Нет связи с хранилищем Solnevik.");
      await writePage("reserveScaleItems",
        ScaleExchange.ExistingBindingRequest(current, binding));
      catalogue = current = await ReadSolnevik();
      result = await RunWorker("preview", catalogue);
      if (!result.Ok || result.Preview is null)
        throw new InvalidDataException(result.Message);
    }
    // Recovered items are acknowledged in Solnevik, and the label they carry counts as verified.
    // After that the catalogue and preview are refreshed once more.
    var recovered = result.Preview
      .Where(p => p.Recovered && p.Problem == "")
      .Select(p => new ScaleAcknowledgement(p.Item.ProductId, p.Item.LfCode,
        p.Item.Code, p.BeforeHash)).ToArray();
    if (recovered.Length > 0)
    {
      await Complete(current, recovered);
      hadVerifiedItem = hadVerifiedNewItem = true;
      // The label of the first recovered item becomes the verified new-item label.
      verifiedNewLabelId = result.Preview.First(p => p.Recovered && p.Problem == "").LabelId;
      catalogue = await ReadSolnevik();
      result = await RunWorker("preview", catalogue);
      if (!result.Ok || result.Preview is null)
        throw new InvalidDataException(result.Message);
    }
    // The address and folder used are snapshotted for Send's consistency check.
    preview = result.Preview;
    previewAddress = address.Text.Trim();
    previewFolder = folder.Text;
    // A verified new-item label no longer covers a new row that would use another label id.
    if (newLabelChecked.Checked && preview.Any(p => p.IsNew && p.Problem == ""
      && p.LabelId != verifiedNewLabelId))
    {
      hadVerifiedNewItem = false;
      newLabelChecked.Checked = false;
    }
    list.BeginUpdate();
    foreach (var candidate in preview)
    {
      // Clean changed rows are pre-checked only when both checks are done. Otherwise the step
      // below checks at most one row.
      var row = new ListViewItem(candidate.Item.Name)
      {
        Tag = candidate,
        Checked = candidate.Problem == "" && candidate.Changed
          && labelChecked.Checked && newLabelChecked.Checked,
      };
      // LfCode 7 shows as "0007"; zero or negative shows a dash.
      row.SubItems.Add(candidate.Item.LfCode <= 0 ? "—" : candidate.Item.LfCode.ToString("D4"));
      row.SubItems.Add(candidate.Item.Code);
      // Prices are in hundredths: 12345 shows as 123.45, with the current culture's decimal
      // separator.
      row.SubItems.Add((candidate.IsNew ? "Новый"
          : ((decimal)candidate.PreviousPrice / 100).ToString("0.00"))
        + $" → {(decimal)candidate.Item.Price / 100:0.00}");
      row.SubItems.Add(candidate.Problem != "" ? candidate.Problem
        : candidate.IsNew ? "Добавление нового товара"
        : candidate.Changed ? "Обновление: " + candidate.PreviousName
        : "Уже совпадает");
      list.Items.Add(row);
    }
    list.EndUpdate();
    // Until both checks are done, a single row is chosen: a new item first while the new-item
    // check is missing, otherwise the first clean changed row. This matches Send's one-item rule.
    if (!labelChecked.Checked || !newLabelChecked.Checked)
    {
      var eligible = list.Items.Cast<ListViewItem>().Where(r
        => r.Tag is ScalePreview p && p.Problem == "" && p.Changed);
      var first = newLabelChecked.Checked
        ? eligible.FirstOrDefault()
        : eligible.FirstOrDefault(r => ((ScalePreview)r.Tag!).IsNew)
          ?? eligible.FirstOrDefault();
      if (first is not null) first.Checked = true;
    }
    // Saving also refreshes the buttons for the new preview.
    SaveSettings(labelChecked.Checked);
    status.Text = $"Новых: {preview.Count(p => p.IsNew && p.Problem == "")}; "
      + $"обновлений: {preview.Count(p => !p.IsNew && p.Changed && p.Problem == "")}; "
      + $"требуют проверки: {preview.Count(p => p.Problem != "")}. "
      + (newLabelChecked.Checked
        ? "Проверьте выбранные товары и отправьте."
        : "Первый новый товар отправьте отдельно. Напечатайте этикетку по его PLU и отсканируйте в Solnevik.");
  }

  /// <summary>
  /// Only checked rows that change something are sent. Before the label check exactly one row is
  /// allowed, and before the new-item check a batch containing a new item must also be a single
  /// row.
  /// </summary>
  private async Task Send()
  {
    var checkedItems = list.CheckedItems.Cast<ListViewItem>().Select(r => (ScalePreview)r.Tag!)
      .Where(p => p.Changed).ToArray();
    if (checkedItems.Length == 0) throw new InvalidDataException("Выберите изменённый товар.");
    if (!labelChecked.Checked && checkedItems.Length != 1)
      throw new InvalidDataException(
        "Сначала отправьте один товар и проверьте свежую этикетку.");
    if (!newLabelChecked.Checked && checkedItems.Any(p => p.IsNew) && checkedItems.Length != 1)
      throw new InvalidDataException(
        "Сначала отправьте один новый товар и проверьте его этикетку и сканирование.");
    if (previewAddress != address.Text.Trim() || previewFolder != folder.Text)
      throw new InvalidDataException(
        "Настройки связи изменились. Прочитайте весы заново.");
    var current = await ReadSolnevik();
    // Equality is judged on the serialized JSON, so any change in the catalogue since the preview
    // aborts the send.
    if (catalogue is null || JsonSerializer.Serialize(current, ScaleExchange.Json)
      != JsonSerializer.Serialize(catalogue, ScaleExchange.Json))
      throw new InvalidDataException(
        "Каталог Solnevik изменился. Прочитайте весы заново и проверьте цены.");
    // Items still lacking a binding are reserved with cleanup set, then replaced by their reread
    // versions. Single throws if a product is missing or duplicated, and any field that differs
    // aborts the send.
    var missing = checkedItems.Where(p => p.NeedsBinding).ToArray();
    if (missing.Length > 0)
    {
      if (writePage is null) throw new InvalidDataException("Нет связи с хранилищем Solnevik.");
      await writePage("reserveScaleItems", new
      {
        shopId = current.ShopId,
        deviceId = current.DeviceId,
        format = current.Format,
        prefix = current.Prefix,
        cleanup = true,
        items = missing.Select(p => new
        {
          productId = p.Item.ProductId,
          lfCode = p.Item.LfCode,
          code = p.Item.Code,
          name = p.Item.Name,
          price = p.Item.Price,
          creationHash = p.CreationHash,
          pendingHashes = p.Item.PendingHashes,
        }).ToArray(),
      });
      current = await ReadSolnevik();
      checkedItems = checkedItems.Select(p =>
      {
        var item = current.Items.Single(i => i.ProductId == p.Item.ProductId);
        if (item.Name != p.Item.Name || item.Price != p.Item.Price
          || item.Code != p.Item.Code || item.LfCode != p.Item.LfCode)
          throw new InvalidDataException(
            "Товар изменился при сохранении привязки. Прочитайте весы заново.");
        return p with { Item = item, NeedsBinding = false };
      }).ToArray();
    }
    status.Text = $"Отправляем {checkedItems.Length} товаров и проверяем чтением из весов…";
    var response = await RunWorker("apply", current, checkedItems);
    // Created items are confirmed in Solnevik. The label of the first checked item among them
    // becomes the verified new-item label.
    var created = response.Result?.Created;
    if (created is { Length: > 0 })
    {
      await Complete(current, created);
      hadVerifiedItem = hadVerifiedNewItem = true;
      verifiedNewLabelId = checkedItems.First(p => created.Any(c
        => c.ProductId == p.Item.ProductId)).LabelId;
    }
    status.Text = response.Message;
    // A send counts as verified only when the worker confirmed every sent item. Only a one-item
    // verified send becomes the label candidate.
    if (response.Ok && response.Result?.Verified == checkedItems.Length)
      hadVerifiedItem = true;
    if (response.Ok && response.Result?.Verified == checkedItems.Length
      && checkedItems.Length == 1)
      labelCandidate = checkedItems[0];
    // The list now shows the send results without checkboxes. The emptied preview disables sending
    // until the next read.
    preview = [];
    list.Items.Clear();
    list.CheckBoxes = false;
    foreach (var product in checkedItems)
    {
      // A row counts as confirmed when the whole response succeeded or its product appears among
      // the created items.
      var confirmed = response.Ok
        || response.Result?.Created?.Any(c => c.ProductId == product.Item.ProductId) == true;
      var row = new ListViewItem(product.Item.Name);
      row.SubItems.Add(product.Item.LfCode.ToString("D4"));
      row.SubItems.Add(product.Item.Code);
      row.SubItems.Add($"{(decimal)product.Item.Price / 100:0.00}");
      row.SubItems.Add(confirmed
        ? product.IsNew ? "Добавлен. Напечатайте этикетку по PLU"
          : "Обновлён и проверен"
        : "Нужно повторное чтение весов");
      list.Items.Add(row);
    }
  }

  /// <summary>
  /// Requires the page writer, since created or recovered items must be acknowledged in Solnevik.
  /// </summary>
  private async Task Complete(ScaleCatalogue current, ScaleAcknowledgement[] items)
  {
    if (writePage is null)
      throw new InvalidDataException(
        "Не удалось подтвердить привязки в Solnevik. Прочитайте весы повторно.");
    await writePage("completeScaleCreations", new
    {
      shopId = current.ShopId,
      deviceId = current.DeviceId,
      format = current.Format,
      prefix = current.Prefix,
      items,
    });
  }

  /// <summary>
  /// Does nothing before a catalogue is loaded. QueueIdentity is carried over only when identity,
  /// folder, checks, template, accepted label, auto-sync and prefix are all unchanged, so changing
  /// the folder drops it. The address is not compared.
  /// </summary>
  private void SaveSettings(bool checkedLabel)
  {
    if (catalogue is null) return;
    var queueIdentity = settings is not null
      && settings.HardwareAddress == hardwareAddress
      && settings.DriverDirectory == folder.Text
      && settings.LabelChecked == checkedLabel
      && settings.NewLabelChecked == newLabelChecked.Checked
      && settings.LabelId == LabelId
      && settings.AcceptedNewLabelId == verifiedNewLabelId
      && settings.AutoSync == autoSync.Checked
      && settings.AutoPrefix == catalogue.Prefix
      ? settings.QueueIdentity : null;
    // Auto-sync is stored as on only with both checks ticked and a valid identity, whatever the
    // checkbox shows.
    settings = new ScaleSettings(catalogue.ShopId, address.Text.Trim(), folder.Text,
      checkedLabel, newLabelChecked.Checked, LabelId, verifiedNewLabelId,
      autoSync.Checked && checkedLabel && newLabelChecked.Checked
      && WeightReconnect.ValidIdentity(hardwareAddress),
      catalogue.DeviceId, catalogue.Prefix, hardwareAddress, queueIdentity);
    ScaleWorker.SaveSettings(options, settings);
    UpdateButtons();
  }
}
