/*
 * Runs the marketing screen's promotional campaigns: it loads active customers, campaigns and
 * promo codes, and it keeps an SMS credit balance that reads as unknown until a wallet snapshot
 * arrives. RefreshAsync rebuilds the cached customer roster and audience counts, then the wallet;
 * the editor commands (BeginAdd, BeginEdit, Duplicate, SetAudience, PickPromo) fill the Edit*
 * properties and call RefreshAudience so the preview and hints follow the chosen audience.
 * SaveAsync writes the editor back as an SMS campaign, and SendAsync texts each matching customer
 * one at a time through the wallet client, stopping when credit runs out. After each change it
 * reloads everything through RefreshAsync.
 */
using System.CodeDom.Compiler;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.Subscription;
using dalsaNo.ViewModels.Base;
using System.Collections.ObjectModel;

namespace dalsaNo.ViewModels;

/// <summary>Promotions &amp; campaigns — audiences, Twilio SMS from store credits, tracking.</summary>
public sealed partial class MarketingViewModel : ViewModelBase, IDeskRefresh
{
    private readonly ICampaignRepository _campaigns;
    private readonly ICustomerRepository _customers;
    private readonly IPromotionRepository _promos;
    private readonly ISalonSettingsRepository _settings;
    /// <summary>
    /// Used for wallet balance reads, per-recipient sends and the static credit estimate per
    /// message.
    /// </summary>
    private readonly SmsStoreWalletClient _sms;
    /// <summary>
    /// Supplies AuthToken; a blank token leaves the wallet unknown and blocks sending.
    /// </summary>
    private readonly CloudSessionStore _session;
    private readonly Services.Subscription.BillingPortalLauncher _billing;
    private readonly IKioskConfirmService _confirm;
    private readonly IAppToastService _toast;

    /// <summary>
    /// Active customers as of the last RefreshAsync. Audience counts, the preview and SendAsync
    /// targets all come from this snapshot, so a send uses the roster from the last reload.
    /// </summary>
    private List<Customer> _allCustomers = [];
    /// <summary>
    /// Zero means the editor creates a new campaign; a positive id makes SaveAsync update that row.
    /// </summary>
    private int _editId;
    /// <summary>
    /// Trimmed cloud salon id; empty blocks sending and is also checked against tester stores.
    /// </summary>
    private string _storeId = string.Empty;

    [ObservableProperty] private ObservableCollection<Campaign> _campaignsList = [];
    [ObservableProperty] private ObservableCollection<Customer> _audiencePreview = [];
    [ObservableProperty] private ObservableCollection<Promotion> _promoChoices = [];
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editorTitle = "New campaign";
    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _editChannel = "SMS";
    [ObservableProperty] private string _editAudienceKey = "optin";
    [ObservableProperty] private string _editMessage = string.Empty;
    [ObservableProperty] private string _editPromoCode = string.Empty;
    [ObservableProperty] private string _editScheduleText = string.Empty;
    [ObservableProperty] private bool _editActive = true;
    [ObservableProperty] private int _optInCount;
    [ObservableProperty] private int _birthdayCount;
    [ObservableProperty] private int _loyaltyCount;
    [ObservableProperty] private int _lapsedCount;
    [ObservableProperty] private int _audienceCount;
    /// <summary>
    /// -1 means the balance is unknown (not loaded, tester store, no token or no snapshot); every
    /// wallet-derived property treats negatives that way.
    /// </summary>
    [ObservableProperty] private int _smsCreditsRemaining = -1;
    [ObservableProperty] private string _smsCreditHint = "200 free on new accounts · buy more at posvendor.example";
    /// <summary>
    /// Set at the start of RefreshAsync and compared by DeskStamp.Due in RefreshIfStaleAsync.
    /// </summary>
    private DateTime _deskStamp;

    public MarketingViewModel(
        ICampaignRepository campaigns,
        ICustomerRepository customers,
        IPromotionRepository promos,
        ISalonSettingsRepository settings,
        SmsStoreWalletClient sms,
        CloudSessionStore session,
        Services.Subscription.BillingPortalLauncher billing,
        IKioskConfirmService confirm,
        IAppToastService toast)
    {
        _campaigns = campaigns;
        _customers = customers;
        _promos = promos;
        _settings = settings;
        _sms = sms;
        _session = session;
        _billing = billing;
        _confirm = confirm;
        _toast = toast;
        // The load task is discarded, so the constructor returns before data arrives and the
        // collections start empty.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Skips the reload while the editor is open or the last refresh is not yet due; otherwise runs
    /// a full RefreshAsync.
    /// </summary>
    public Task RefreshIfStaleAsync() =>
        IsEditing || !DeskStamp.Due(_deskStamp)
            ? Task.CompletedTask
            : RefreshAsync();

    public bool IsChannelSms => EditChannel == "SMS";
    public bool IsChannelEmail => EditChannel == "Email";
    public bool IsChannelPush => EditChannel == "Push";
    public bool IsAudienceOptIn => EditAudienceKey == "optin";
    public bool IsAudienceBirthday => EditAudienceKey == "birthday";
    public bool IsAudienceLoyalty => EditAudienceKey == "loyalty";
    public bool IsAudienceLapsed => EditAudienceKey == "lapsed";
    /// <summary>
    /// Derived from CampaignsList, so RefreshAsync raises these two by hand after replacing the
    /// collection.
    /// </summary>
    public bool HasCampaigns => CampaignsList.Count > 0;
    public bool IsEmpty => CampaignsList.Count == 0;
    public bool HasAudience => AudiencePreview.Count > 0;
    public bool HasSmsCredits => SmsCreditsRemaining >= 0;
    /// <summary>
    /// Low means a known balance from 0 to 25; the unknown value -1 is never low.
    /// </summary>
    public bool SmsCreditsLow => SmsCreditsRemaining >= 0 && SmsCreditsRemaining <= 25;
    public string SmsCreditsLabel => SmsCreditsRemaining >= 0 ? SmsCreditsRemaining.ToString("N0") : "—";
    public string SmsBuyButtonDetail => FormatSmsBuyDetail(SmsCreditsRemaining);

    public string AudienceHint => EditAudienceKey switch
    {
        "birthday" => "Birthdays in the next 21 days with a phone number.",
        "loyalty" => "Customers with 50 or more loyalty points and a phone.",
        "lapsed" => "No visit in 60 days, or never checked out — with a phone.",
        _ => "Customers who opted in to marketing and have a phone."
    };

    /// <summary>
    /// For SMS, the credit figure is audience size times the per-message estimate: 30 recipients at
    /// 2 credits each reads "about 60 SMS credits", and only a product of exactly 1 drops the
    /// plural. The character count uses the trimmed message, while the estimate gets it untrimmed.
    /// </summary>
    public string MessageHint => IsChannelSms
        ? $"{EditMessage.Trim().Length} characters · {AudienceCount} texts · about {AudienceCount * SmsStoreWalletClient.EstimateCredits(EditMessage)} SMS credit{(AudienceCount * SmsStoreWalletClient.EstimateCredits(EditMessage) == 1 ? "" : "s")}."
        : $"{EditMessage.Trim().Length} characters · {AudienceCount} will get this {EditChannel}.";

    public string EmptyHint =>
        "No campaigns yet. Tap New blast to send a Twilio SMS from your store credits.";

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Stamped before the awaits, so stale checks made during a running load already see it as
        // fresh.
        _deskStamp = DateTime.UtcNow;
        SalonSettings settings = await _settings.GetAsync();
        // A null salon id becomes empty, which later blocks sending.
        _storeId = settings.CloudSalonId?.Trim() ?? string.Empty;

        IReadOnlyList<Customer> customers = await _customers.GetAllAsync();
        // Inactive customers are dropped here and so never appear in counts, previews or sends.
        _allCustomers = customers.Where(c => c.IsActive).ToList();
        // Each count also requires a phone that normalizes to E.164, the same test MatchesAudience
        // applies, so a count equals AudienceCount for the matching key.
        OptInCount = _allCustomers.Count(c => c.MarketingOptIn && HasSendablePhone(c));
        BirthdayCount = _allCustomers.Count(c => IsBirthdaySoon(c) && HasSendablePhone(c));
        LoyaltyCount = _allCustomers.Count(c => (c.LoyaltyPoints >= 50 || c.Tier == CustomerTier.Vip) && HasSendablePhone(c));
        LapsedCount = _allCustomers.Count(c => IsLapsed(c) && HasSendablePhone(c));

        IReadOnlyList<Campaign> campaigns = await _campaigns.GetAllAsync();
        // Newest campaigns first.
        CampaignsList = new ObservableCollection<Campaign>(campaigns.OrderByDescending(c => c.CreatedAt));

        IReadOnlyList<Promotion> promos = await _promos.GetAllAsync();
        // Only promotions with a code are offered, sorted by name; BeginBirthday takes the first
        // of these.
        PromoChoices = new ObservableCollection<Promotion>(
            promos.Where(p => !string.IsNullOrWhiteSpace(p.Code)).OrderBy(p => p.Name));

        // Runs after _allCustomers is replaced so the preview and AudienceCount use the new
        // roster.
        RefreshAudience();
        OnPropertyChanged(nameof(HasCampaigns));
        OnPropertyChanged(nameof(IsEmpty));
        // Last, because the tester-store check needs _storeId set above.
        await RefreshSmsWalletAsync();
    }

    [RelayCommand]
    private async Task RefreshSmsWalletAsync()
    {
        // Tester stores and sessions without a token never call the wallet; the balance is marked
        // unknown.
        if (StoreTesterAccounts.IsTesterStore(_storeId) || string.IsNullOrWhiteSpace(_session.AuthToken))
        {
            SmsCreditsRemaining = -1;
            SmsCreditHint = FormatSmsBuyDetail(-1);
            NotifyWallet();
            return;
        }

        string token = _session.AuthToken!;
        try
        {
            // A null snapshot is treated the same as no wallet: balance unknown.
            SmsStoreWalletClient.SmsWalletSnapshot? snapshot = await _sms.GetWalletAsync(token);
            if (snapshot is null)
            {
                SmsCreditsRemaining = -1;
                SmsCreditHint = FormatSmsBuyDetail(-1);
                NotifyWallet();
                return;
            }

            SmsCreditsRemaining = snapshot.CreditsRemaining;
            SmsCreditHint = FormatSmsBuyDetail(snapshot.CreditsRemaining);
        }
        catch
        {
            // On failure the last known balance is kept and only the hint text is rebuilt.
            SmsCreditHint = FormatSmsBuyDetail(SmsCreditsRemaining);
        }

        NotifyWallet();
    }

    /// <summary>
    /// Opens the billing portal through the launcher.
    /// </summary>
    [RelayCommand]
    private void OpenReviews() => _billing.Open();

    [RelayCommand]
    private void OpenSmsWallet() => _billing.OpenSmsPurchase();

    [RelayCommand]
    private void BeginAdd()
    {
        // Resets every editor field to new-campaign defaults; a zero id makes SaveAsync add a row.
        _editId = 0;
        EditorTitle = "New campaign";
        EditName = string.Empty;
        EditChannel = "SMS";
        EditAudienceKey = "optin";
        EditMessage = "Hi {name} — show this text in store for a thank-you offer.";
        EditPromoCode = string.Empty;
        EditScheduleText = string.Empty;
        EditActive = true;
        IsEditing = true;
        NotifyEditor();
        RefreshAudience();
    }

    [RelayCommand]
    private void BeginBirthday()
    {
        // Starts from BeginAdd's defaults and overrides them; the promo code is the first code in
        // name order, or empty when there are none.
        BeginAdd();
        EditorTitle = "Birthday SMS";
        EditName = "Birthday thank-you";
        EditAudienceKey = "birthday";
        EditChannel = "SMS";
        EditMessage = "Happy birthday {name}! Come in this week and use code BDAY for a treat.";
        EditPromoCode = PromoChoices.FirstOrDefault()?.Code ?? string.Empty;
        NotifyEditor();
        RefreshAudience();
    }

    [RelayCommand]
    private void BeginLapsed()
    {
        // Same pattern as BeginBirthday, but the promo code from BeginAdd stays empty.
        BeginAdd();
        EditorTitle = "Win-back SMS";
        EditName = "We miss you";
        EditAudienceKey = "lapsed";
        EditChannel = "SMS";
        EditMessage = "Hi {name}, it has been a while. Stop in this week — we saved a welcome offer for you.";
        NotifyEditor();
        RefreshAudience();
    }

    [RelayCommand]
    private void BeginEdit(Campaign? campaign)
    {
        if (campaign is null)
            return;

        _editId = campaign.Id;
        EditorTitle = "Edit campaign";
        EditName = campaign.Name;
        // Loads the normalized channel for display; if the stored channel cannot send, a status
        // line warns that SaveAsync will store it as SMS.
        EditChannel = CampaignChannels.Normalize(campaign.Channel);
        if (!CampaignChannels.CanSend(campaign.Channel))
        {
            StatusMessage = "Email and push are not sent. Saving this campaign turns it into an SMS text.";
        }

        // A blank stored audience key falls back to opt-in.
        EditAudienceKey = string.IsNullOrWhiteSpace(campaign.AudienceKey) ? "optin" : campaign.AudienceKey;
        EditMessage = campaign.Message ?? string.Empty;
        EditPromoCode = campaign.PromoCode ?? string.Empty;
        // Written in the first pattern TryParseWhen accepts, so an unedited schedule parses back
        // on save.
        EditScheduleText = campaign.ScheduledAt?.ToString("MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        EditActive = campaign.IsActive;
        IsEditing = true;
        NotifyEditor();
        RefreshAudience();
    }

    [RelayCommand]
    private void Duplicate(Campaign? campaign)
    {
        if (campaign is null)
            return;

        // Loads the campaign through BeginEdit, then clears the id so SaveAsync adds a new row
        // instead of updating the original.
        BeginEdit(campaign);
        _editId = 0;
        EditorTitle = "Duplicate campaign";
        EditName = string.IsNullOrWhiteSpace(campaign.Name) ? "Copy" : campaign.Name + " copy";
        EditActive = true;
    }

    /// <summary>
    /// Only hides the editor; field values stay until the next Begin command resets them.
    /// </summary>
    [RelayCommand]
    private void Cancel() => IsEditing = false;

    /// <summary>
    /// Generated hook for EditChannel; refreshes the channel flags and the SMS-versus-other wording
    /// of MessageHint.
    /// </summary>
    partial void OnEditChannelChanged(string value)
    {
        NotifyEditor();
        OnPropertyChanged(nameof(MessageHint));
    }

    partial void OnEditMessageChanged(string value)
    {
        OnPropertyChanged(nameof(MessageHint));
    }

    /// <summary>
    /// Fires on every balance change, including each successful send in SendAsync, so the label and
    /// low warning track the loop.
    /// </summary>
    partial void OnSmsCreditsRemainingChanged(int value)
    {
        NotifyWallet();
    }

    [RelayCommand]
    private void SetChannel(string? channel)
    {
        // Any channel that cannot send only produces a warning; the editor channel is set to SMS
        // whatever was passed.
        if (!CampaignChannels.CanSend(channel))
        {
            StatusMessage = "Only SMS sends from this register. Email and push stay off until they can send.";
            _toast.Show(StatusMessage);
        }

        EditChannel = "SMS";
        NotifyEditor();
    }

    [RelayCommand]
    private void SetAudience(string? key)
    {
        // Blank keys become opt-in; unknown keys fall through to the opt-in rule in
        // MatchesAudience and AudienceLabel.
        EditAudienceKey = string.IsNullOrWhiteSpace(key) ? "optin" : key.Trim();
        NotifyEditor();
        RefreshAudience();
    }

    [RelayCommand]
    private void PickPromo(Promotion? promo)
    {
        if (promo is null)
            return;

        EditPromoCode = promo.Code ?? string.Empty;
        // Adds the code only when the message does not already contain it, ignoring case: an empty
        // message becomes "Use code X at checkout." and "Hi" becomes "Hi Use code X.".
        if (!string.IsNullOrWhiteSpace(promo.Code) &&
            !EditMessage.Contains(promo.Code, StringComparison.OrdinalIgnoreCase))
        {
            EditMessage = string.IsNullOrWhiteSpace(EditMessage)
                ? $"Use code {promo.Code} at checkout."
                : $"{EditMessage.Trim()} Use code {promo.Code}.";
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The subscription gate blocks edits; this returns without a status message.
        if (!SubscriptionUiGate.EnsureMutation("Marketing"))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(EditName) || string.IsNullOrWhiteSpace(EditMessage))
        {
            StatusMessage = "Name and message are required.";
            return;
        }

        // A blank schedule stays null; a filled one must parse or the save stops.
        DateTime? scheduled = null;
        if (!string.IsNullOrWhiteSpace(EditScheduleText))
        {
            if (!TryParseWhen(EditScheduleText, out DateTime parsed))
            {
                StatusMessage = "Schedule like 09/20/2026 4:00 PM, or leave it blank to send now.";
                return;
            }

            scheduled = parsed;
        }

        // The readable label is stored next to the key so lists can show it.
        string audienceLabel = AudienceLabel(EditAudienceKey);
        if (_editId > 0)
        {
            // Re-reads the stored row so the update works on the repository's copy; a row deleted
            // since editing began stops the save.
            Campaign? tracked = await _campaigns.GetByIdAsync(_editId);
            if (tracked is null)
            {
                StatusMessage = "That campaign was removed.";
                return;
            }

            tracked.Name = EditName.Trim();
            // Every save stores SMS, which is how email and push campaigns turn into texts.
            tracked.Channel = "SMS";
            tracked.AudienceKey = EditAudienceKey;
            tracked.Audience = audienceLabel;
            tracked.Message = EditMessage.Trim();
            // Promo codes are stored uppercase; blank becomes null.
            tracked.PromoCode = string.IsNullOrWhiteSpace(EditPromoCode) ? null : EditPromoCode.Trim().ToUpperInvariant();
            tracked.ScheduledAt = scheduled;
            tracked.IsActive = EditActive;
            await _campaigns.UpdateAsync(tracked);
        }
        else
        {
            await _campaigns.AddAsync(new Campaign
            {
                Name = EditName.Trim(),
                Channel = "SMS",
                AudienceKey = EditAudienceKey,
                Audience = audienceLabel,
                Message = EditMessage.Trim(),
                PromoCode = string.IsNullOrWhiteSpace(EditPromoCode) ? null : EditPromoCode.Trim().ToUpperInvariant(),
                ScheduledAt = scheduled,
                IsActive = EditActive
            });
        }

        IsEditing = false;
        await RefreshAsync();
        // EditChannel keeps its editor value after the refresh, so this picks the SMS wording when
        // the editor was on SMS.
        StatusMessage = IsChannelSms
            ? "Campaign saved. Tap Send to text with Twilio using store SMS credits."
            : "Campaign saved.";
        _toast.Show("Campaign saved.");
    }

    [RelayCommand]
    private async Task ToggleAsync(Campaign? campaign)
    {
        if (campaign is null || !SubscriptionUiGate.EnsureMutation("Marketing"))
        {
            return;
        }

        // Flips the stored copy rather than the list item, then reloads the list so it shows the
        // new state.
        Campaign? tracked = await _campaigns.GetByIdAsync(campaign.Id);
        if (tracked is null)
            return;

        tracked.IsActive = !tracked.IsActive;
        await _campaigns.UpdateAsync(tracked);
        await RefreshAsync();
        StatusMessage = tracked.IsActive ? $"{tracked.Name} is ready." : $"{tracked.Name} is paused.";
    }

    [RelayCommand]
    private async Task SendAsync(Campaign? campaign)
    {
        if (campaign is null || !SubscriptionUiGate.EnsureMutation("Marketing"))
        {
            return;
        }

        // Paused campaigns cannot send.
        if (!campaign.IsActive)
        {
            StatusMessage = "Turn the campaign on before sending.";
            return;
        }

        // Campaigns still stored as email or push must be resaved as SMS first.
        if (!CampaignChannels.CanSend(campaign.Channel))
        {
            StatusMessage = "Only SMS uses Twilio credits. Open this campaign and save it as a text.";
            _toast.Show(StatusMessage);
            return;
        }

        // MatchesAudience already requires a sendable phone, so an empty list means no reachable
        // customers.
        List<Customer> targets = _allCustomers
            .Where(c => MatchesAudience(c, campaign.AudienceKey))
            .ToList();
        if (targets.Count == 0)
        {
            StatusMessage = "Nobody in that audience has a phone right now.";
            return;
        }

        string? token = _session.AuthToken;
        // Sending needs both a session token and a store id.
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(_storeId))
        {
            StatusMessage = "Link the cloud account in Settings → Account to send Twilio SMS.";
            _toast.Show(StatusMessage);
            return;
        }

        // Refreshes the balance just before estimating; it may still come back -1 (unknown).
        await RefreshSmsWalletAsync();
        int perText = SmsStoreWalletClient.EstimateCredits(campaign.Message);
        // 40 recipients at an estimate of 2 credits per text need 80 credits.
        int needCredits = targets.Count * perText;
        // Only a known zero balance stops here and opens the purchase page.
        if (SmsCreditsRemaining == 0)
        {
            StatusMessage = "Out of SMS credit. Buy more at posvendor.example.";
            _toast.Show(StatusMessage);
            _billing.OpenSmsPurchase();
            return;
        }

        // With a known balance below the need, for example 80 needed and 50 left, the user picks
        // between a partial send and buying; an unknown balance skips this and gets the normal
        // confirm.
        if (SmsCreditsRemaining >= 0 && needCredits > SmsCreditsRemaining)
        {
            bool go = await _confirm.ConfirmAsync(
                campaign.Name,
                $"This blast needs about {needCredits} credits and you have {SmsCreditsRemaining}. Send until credit runs out, or buy more first?",
                "Send what I can",
                "Buy credit");
            if (!go)
            {
                _billing.OpenSmsPurchase();
                return;
            }
        }
        else
        {
            // A future schedule only changes the wording; confirming sends now.
            string question = campaign.ScheduledAt is DateTime when && when > DateTime.Now
                ? $"It's scheduled for {when:MMM d h:mm tt}. Send {targets.Count} Twilio texts now for about {needCredits} credits?"
                : $"Send {targets.Count} Twilio texts now? About {needCredits} SMS credit{(needCredits == 1 ? "" : "s")} from Settings.";
            bool go = await _confirm.ConfirmAsync(campaign.Name, question, "Send SMS", "Not now");
            if (!go)
                return;
        }

        IsBusy = true;
        int sent = 0;
        int skipped = 0;
        bool stoppedForCredit = false;
        try
        {
            foreach (Customer customer in targets)
            {
                // Phones are normalized again per customer; any that fail are counted as skipped.
                if (!PhoneNumbers.TryNormalizeE164(customer.Phone, out string? dial))
                {
                    skipped++;
                    continue;
                }

                string text = RenderMessage(campaign.Message, customer, campaign.PromoCode);
                SmsStoreWalletClient.SmsWalletSendResult result =
                    await _sms.SendAsync(token, _storeId, dial!, text);
                if (result.Success)
                {
                    sent++;
                    // Each success reports the new balance, which refreshes the wallet properties
                    // through the change hook.
                    SmsCreditsRemaining = result.CreditsRemaining;
                    continue;
                }

                // Running out of credit ends the loop; any other failure counts as skipped and the
                // loop goes on.
                if (result.OutOfCredit)
                {
                    stoppedForCredit = true;
                    StatusMessage = $"Sent {sent} of {targets.Count}. Out of SMS credit — buy more at posvendor.example.";
                    _toast.Show(StatusMessage);
                    _billing.OpenSmsPurchase();
                    break;
                }

                skipped++;
            }

            // Adds this run's sends to the stored total even after an out-of-credit stop; the
            // last-sent time changes only when at least one text went out.
            Campaign? tracked = await _campaigns.GetByIdAsync(campaign.Id);
            if (tracked is not null)
            {
                tracked.SentCount += sent;
                if (sent > 0)
                    tracked.LastSentAt = DateTime.Now;
                await _campaigns.UpdateAsync(tracked);
            }

            // Leaves the out-of-credit message in place instead of the summary.
            if (!stoppedForCredit)
            {
                // Math.Max shows an unknown balance of -1 as 0 credits.
                StatusMessage = skipped == 0
                    ? $"Sent {sent} SMS via Twilio. {Math.Max(0, SmsCreditsRemaining)} credit{(SmsCreditsRemaining == 1 ? "" : "s")} left."
                    : $"Sent {sent} SMS. {skipped} skipped. {Math.Max(0, SmsCreditsRemaining)} credit{(SmsCreditsRemaining == 1 ? "" : "s")} left.";
            }
        }
        finally
        {
            IsBusy = false;
        }

        // The reload does not replace StatusMessage, so the toast repeats the summary; the count
        // fallback is used only when it is null.
        await RefreshAsync();
        _toast.Show(StatusMessage ?? $"{sent} SMS sent.");
    }

    [RelayCommand]
    private async Task DeleteAsync(Campaign? campaign)
    {
        if (campaign is null || !SubscriptionUiGate.EnsureMutation("Marketing"))
        {
            return;
        }

        bool confirm = await _confirm.ConfirmAsync(
            "Delete campaign",
            $"Delete {campaign.Name}?",
            "Delete",
            "Keep");
        if (!confirm)
            return;

        Campaign? tracked = await _campaigns.GetByIdAsync(campaign.Id);
        if (tracked is null)
            return;

        await _campaigns.DeleteAsync(tracked);
        // Closes the editor when the deleted campaign is the one being edited, so a later save
        // cannot target a missing id.
        if (_editId == campaign.Id)
            IsEditing = false;

        await RefreshAsync();
        StatusMessage = $"{campaign.Name} deleted.";
        _toast.Show("Campaign deleted.");
    }

    private void RefreshAudience()
    {
        // The preview shows at most 12 customers, while AudienceCount counts the whole matching
        // audience.
        List<Customer> preview = _allCustomers
            .Where(c => MatchesAudience(c, EditAudienceKey))
            .Take(12)
            .ToList();
        AudienceCount = _allCustomers.Count(c => MatchesAudience(c, EditAudienceKey));
        AudiencePreview = new ObservableCollection<Customer>(preview);
        OnPropertyChanged(nameof(HasAudience));
        OnPropertyChanged(nameof(AudienceHint));
        OnPropertyChanged(nameof(MessageHint));
    }

    /// <summary>
    /// Raises every editor-derived property after the channel or audience key changes.
    /// </summary>
    private void NotifyEditor()
    {
        OnPropertyChanged(nameof(IsChannelSms));
        OnPropertyChanged(nameof(IsChannelEmail));
        OnPropertyChanged(nameof(IsChannelPush));
        OnPropertyChanged(nameof(IsAudienceOptIn));
        OnPropertyChanged(nameof(IsAudienceBirthday));
        OnPropertyChanged(nameof(IsAudienceLoyalty));
        OnPropertyChanged(nameof(IsAudienceLapsed));
        OnPropertyChanged(nameof(AudienceHint));
        OnPropertyChanged(nameof(MessageHint));
    }

    /// <summary>
    /// Raises every wallet-derived property, including MessageHint.
    /// </summary>
    private void NotifyWallet()
    {
        OnPropertyChanged(nameof(HasSmsCredits));
        OnPropertyChanged(nameof(SmsCreditsLow));
        OnPropertyChanged(nameof(SmsCreditsLabel));
        OnPropertyChanged(nameof(SmsBuyButtonDetail));
        OnPropertyChanged(nameof(MessageHint));
    }

    /// <summary>
    /// Negative balances give the plain offer text; 0 gives the "0 credits left" text; positive
    /// balances are shown with thousands separators, such as 1,250.
    /// </summary>
    private static string FormatSmsBuyDetail(int remaining) =>
        remaining < 0
            ? "200 free on new accounts · buy more at posvendor.example"
            : remaining <= 0
                ? "0 credits left · 200 free on new accounts · buy at posvendor.example"
                : $"{remaining:N0} credits left · 200 free on new accounts · buy at posvendor.example";

    /// <summary>
    /// Unknown keys are labelled as opted-in customers, matching MatchesAudience.
    /// </summary>
    private static string AudienceLabel(string key) => key switch
    {
        "birthday" => "Birthdays (21 days)",
        "loyalty" => "Loyalty 50+ pts",
        "lapsed" => "Lapsed 60+ days",
        _ => "Opted-in customers"
    };

    /// <summary>
    /// Phone first: a customer without a phone that normalizes to E.164 is in no audience; loyalty
    /// means 50 or more points or the VIP tier.
    /// </summary>
    private static bool MatchesAudience(Customer customer, string key)
    {
        if (!HasSendablePhone(customer))
            return false;

        return key switch
        {
            "birthday" => IsBirthdaySoon(customer),
            "loyalty" => customer.LoyaltyPoints >= 50 || customer.Tier == CustomerTier.Vip,
            "lapsed" => IsLapsed(customer),
            _ => customer.MarketingOptIn
        };
    }

    private static bool HasSendablePhone(Customer customer) =>
        PhoneNumbers.TryNormalizeE164(customer.Phone, out _);

    /// <summary>
    /// With the template "Hi {name}", the customer "Ana Ruiz" and promo SAVE10, the result is "Hi
    /// Ana Use code SAVE10."; the code is appended only when the text does not already contain it.
    /// </summary>
    private static string RenderMessage(string template, Customer customer, string? promo)
    {
        string text = (template ?? string.Empty).Trim();
        string first = FirstName(customer.FullName);
        text = text.Replace("{name}", first, StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(promo) &&
            !text.Contains(promo, StringComparison.OrdinalIgnoreCase))
        {
            text = $"{text} Use code {promo.Trim()}.";
        }

        return text;
    }

    /// <summary>
    /// Takes the first space-separated word; blank names become "there".
    /// </summary>
    private static string FirstName(string fullName)
    {
        string trimmed = (fullName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return "there";

        string[] parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts[0] : "there";
    }

    /// <summary>
    /// Builds this year's birthday, clamping days the month lacks (the 29th of February becomes the
    /// 28th in a non-leap year). A birthday already past wraps forward a year: one 16 days ahead in
    /// early next year first lands 349 days back, and adding 365 gives 16, which is within the
    /// 21-day window.
    /// </summary>
    private static bool IsBirthdaySoon(Customer customer)
    {
        if (customer.Birthday is not { } birthday)
            return false;

        DateTime today = DateTime.Today;
        int year = today.Year;
        int day = Math.Min(birthday.Day, DateTime.DaysInMonth(year, birthday.Month));
        DateTime next = new(year, birthday.Month, day);
        int days = (next.Date - today).Days;
        if (days < 0)
            days += DateTime.IsLeapYear(year) ? 366 : 365;
        return days <= 21;
    }

    /// <summary>
    /// Lapsed means the last visit is older than 60 days; customers who never visited are judged by
    /// when they were created.
    /// </summary>
    private static bool IsLapsed(Customer customer)
    {
        DateTime threshold = DateTime.UtcNow.AddDays(-60);
        if (customer.LastVisitUtc is { } visit)
            return visit < threshold;
        return customer.CreatedAt < threshold;
    }

    /// <summary>
    /// Tries the two invariant patterns first (month/day/year with a 12-hour time and AM/PM), then
    /// falls back to a parse in the current culture.
    /// </summary>
    private static bool TryParseWhen(string text, out DateTime when) =>
        DateTime.TryParseExact(text.Trim(), new[] { "MM/dd/yyyy h:mm tt", "M/d/yyyy h:mm tt" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out when)
        || DateTime.TryParse(text, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out when);
}
