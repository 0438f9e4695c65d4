/*
 * Builds a full-screen activation overlay in code and runs the licence calls behind its buttons.
 * Initialize draws the canvas, the card and every control through the Rect, At, Paint, TextInside,
 * Label, Field and Button helpers. It then moves the form controls into one CanvasGroup, so a
 * single flag locks the whole form. Online actions start through StartOperation, which creates the
 * shared pending token source; while it exists every other action returns early, until
 * EndOperation or the finally block in Renew clears it. Success goes through Complete, which
 * saves, hides the screen and calls the launch callback once; Dismiss cancels pending work and
 * calls the dismiss callback instead. A language change destroys and rebuilds the whole canvas but
 * keeps the typed text and the status.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CalroNia
{
    /// <summary>
    /// Hide destroys the host GameObject, so each instance serves a single showing of the screen;
    /// Initialize can still run again on the same instance when the language changes.
    /// </summary>
    internal sealed class LicenseScreen : MonoBehaviour
    {
        /// <summary>
        /// Ink fills the backdrop, fields and plain buttons, and is the text colour on highlighted
        /// buttons; Accent fills highlighted buttons and marks the signed-in state.
        /// </summary>
        internal static readonly Color Ink = new(.045f, .075f, .105f);
        internal static readonly Color Card = new(.09f, .135f, .175f);
        internal static readonly Color Muted = new(.68f, .75f, .78f);
        internal static readonly Color Accent = new(.73f, .94f, .37f);
        internal static readonly Color Error = new(1f, .68f, .58f);
        /// <summary>
        /// May be null; the form then stays locked, and Try and the other action guards return
        /// before any call on it.
        /// </summary>
        private CalroNiaLicense license;
        /// <summary>
        /// Set to null in Complete before it is invoked, so the activation callback runs at most
        /// once.
        /// </summary>
        private Action launch;
        private Action dismiss;
        private Action refreshLanguage;
        private CanvasGroup controls;
        private RectTransform card;
        private Font font;
        private Text status;
        private Text accessUntil;
        private Text accountLabel;
        private GameObject screenRoot;
        /// <summary>
        /// Stored by Status even before the status label exists, so ChangeLanguage can put back the
        /// same message and colour after the rebuild.
        /// </summary>
        private string statusText;
        private bool statusError;
        private InputField key;
        private InputField email;
        private InputField otp;
        private Button transferButton;
        /// <summary>
        /// Two-click transfer state: the first click sets transferConfirmed, and the offer lasts
        /// until transferOfferUntil, measured in realtimeSinceStartup seconds; zero means no offer
        /// is open.
        /// </summary>
        private bool transferConfirmed;
        private double transferOfferUntil;
        private GameObject legal;
        /// <summary>
        /// Arming flags for the two-click offline actions: ExtendOffline uses the bool, and
        /// RequestForTrip stores the action that its second click runs.
        /// </summary>
        private bool awaitingOfflineConfirmation;
        private Action offlineRequestConfirmation;
        /// <summary>
        /// Non-null only while an online call runs, so it also works as the busy lock that the
        /// action guards check.
        /// </summary>
        private CancellationTokenSource pending;

        /// <summary>
        /// Every UI object is built fresh under a new canvas child, so a second call after
        /// screenRoot is destroyed replaces the whole screen; message becomes the first status and
        /// is shown as an error when there is no licence.
        /// </summary>
        public void Initialize(CalroNiaLicense value, string message, Action onActivated, Action onDismissed,
            Action onLanguageChanged)
        {
            license = value;
            launch = onActivated;
            dismiss = onDismissed;
            refreshLanguage = onLanguageChanged;
            font = Loc.UiFont;
            var canvasObject = screenRoot = new GameObject("CalroNia activation", typeof(RectTransform),
                typeof(Canvas));
            canvasObject.transform.SetParent(transform, false);
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 100 draws this overlay above overlay canvases that have a lower order.
            canvas.sortingOrder = 100;
            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The canvas scaler weighs width and height equally against 1280×800, and FitCard
            // shrinks the card further when it still doesn't fit.
            scaler.referenceResolution = new Vector2(1280, 800);
            scaler.matchWidthOrHeight = .5f;
            canvasObject.AddComponent<GraphicRaycaster>();

            var background = Rect("Background", canvasObject.transform, Vector2.zero, Vector2.one, Vector2.zero,
                Vector2.zero);
            Paint(background, new Color(Ink.r, Ink.g, Ink.b, .97f));
            // The card is 620×799 and centred on the backdrop; FitCard runs at once so the first
            // frame already has the right scale.
            card = Rect("License card", background, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero,
                new Vector2(620, 799));
            FitCard();
            Paint(card, Card);
            Paint(Rect("Accent", card, new Vector2(0, 1), Vector2.one, new Vector2(0, -2), new Vector2(0, 4)), Accent);
            Label("CALRONIA  /  " + Application.version, new Vector2(28, -24), new Vector2(560, 25), 16, Accent);
            // The index is cast to UiLanguage, so the names list must follow the enum order;
            // buttons sit at x = 322, 412, 502 for three languages, and the current one is
            // highlighted and disabled.
            for (var index = 0; index < Loc.LanguageNames.Count; index++)
            {
                // Copied inside the loop so each click handler captures its own language.
                var selected = (UiLanguage)index;
                var languageButton = Button(Loc.LanguageNames[index], new Vector2(322 + 90 * index, -16), 84,
                    () => ChangeLanguage(selected), selected == Loc.Current, 32);
                if (selected == UiLanguage.SimplifiedChinese)
                    languageButton.GetComponentInChildren<Text>().font = Loc.ChineseFont;
                languageButton.interactable = selected != Loc.Current;
            }
            Label("Активация CalroNia", new Vector2(28, -55), new Vector2(560, 45), 31, Color.white);
            accessUntil = Label(Introduction(), new Vector2(28, -105), new Vector2(560, 61), 15, Muted);
            var controlsObject = Rect("Activation form", card, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            controls = controlsObject.gameObject.AddComponent<CanvasGroup>();
            // Counts the card's children before the form is built; everything added after this
            // point, up to the reparent loop, ends up inside the CanvasGroup.
            var formAnchor = card.childCount;
            accountLabel = Label("Электронная почта", new Vector2(28, -170), new Vector2(360, 24), 15, Muted);
            Label("Код из письма", new Vector2(416, -170), new Vector2(176, 24), 15, Muted);
            email = Field("Activation email", "name@example.com", new Vector2(28, -197), 360, 254,
                InputField.ContentType.EmailAddress);
            otp = Field("Email verification code", "••••••", new Vector2(416, -197), 176, 6,
                InputField.ContentType.IntegerNumber);
            // Filled without notification, so the edit listeners added later don't fire here.
            email.SetTextWithoutNotify(license?.SignedInEmail ?? "");
            Button("Получить код", new Vector2(28, -242), 360, () => BeginAccountOperation(false), false, 29);
            Button("Войти / создать аккаунт", new Vector2(416, -242), 176, () => BeginAccountOperation(true),
                false, 29);
            Label("Ключ активации", new Vector2(28, -278), new Vector2(560, 26), 15, Muted);
            key = KeyField();
            Button("Активировать онлайн", new Vector2(28, -361), 264, ActivateOnline, true);
            Button("Выбрать файл лицензии", new Vector2(304, -361), 288, ImportFile, false);
            Label("АКТИВАЦИЯ БЕЗ ИНТЕРНЕТА НА ЭТОМ ПК", new Vector2(28, -424), new Vector2(564, 28), 14, Accent);
            // With a lease the hint narrows to 265 so it leaves room for the seven-day request
            // button at x = 302.
            Label(license?.HasLease ?? false
                    ? "Для продления откройте страницу активации на другом устройстве и вставьте запрос."
                    : "Откройте страницу активации на другом устройстве и вставьте запрос. Войдите по почте и введите ключ.",
                new Vector2(28, -464), new Vector2(license?.HasLease ?? false ? 265 : 564, 61), 15, Muted);
            Button("Скопировать запрос", new Vector2(28, -529), 178, CopyRequest, false);
            Button("Сохранить запрос", new Vector2(216, -529), 178, ExportRequest, false);
            Button("Вставить лицензию", new Vector2(404, -529), 188, PasteLicense, false);
            Button("Страница активации", new Vector2(28, -586), 264, OpenActivationPage, false);
            if (license?.HasLease ?? false)
                Button("Запрос на 7 дней", new Vector2(302, -478), 290, RequestForTrip, false, 35);
            if (license?.HasLease ?? false)
                Button("Работать офлайн 7 дней", new Vector2(302, -586), 290, ExtendOffline, false);
            // Stays hidden until Activate meets a conflict that says the earlier computer is
            // online.
            transferButton = Button("Перенести лицензию", new Vector2(354, -635), 238, ConfirmTransfer, true, 32);
            transferButton.gameObject.SetActive(false);
            // Any edit to the email, code or key withdraws an open transfer offer, so a
            // confirmation can never apply to different input.
            email.onValueChanged.AddListener(_ =>
            {
                HideTransfer();
                UpdateAccountLabel();
            });
            UpdateAccountLabel();
            otp.onValueChanged.AddListener(_ => HideTransfer());
            key.onValueChanged.AddListener(_ => HideTransfer());
            // Always takes the child at formAnchor, because each reparent moves the next child
            // down to that index; controlsObject stretches over the card, so the top-left layout
            // stays the same.
            while (card.childCount > formAnchor)
                card.GetChild(formAnchor).SetParent(controlsObject, false);
            // Without a licence only the form is locked; the legal buttons, terms checkbox, close
            // button and status are added later, outside the group, and stay usable.
            controls.interactable = license != null;

            Button("Соглашение", new Vector2(28, -635), 130, () => ShowLegal("terms"), false, 32);
            Button("Конфиденциальность", new Vector2(165, -635), 166, () => ShowLegal("privacy"), false, 32);
            ToggleTerms();
            Button(license?.AccessValid ?? false ? "Закрыть" : "Вернуться в демо", new Vector2(452, -743), 140,
                Dismiss, false);
            // Created last so it draws above the rest; the Status call that follows sets its
            // colour, red when there is no licence.
            status = Label(message, new Vector2(28, -711), new Vector2(412, 77), 15, Muted);
            Status(message, license == null);
            EventSystem.current?.SetSelectedGameObject(email.gameObject);
        }

        private InputField KeyField()
        {
            // Full-width key field with an 80-character limit.
            return Field("Activation key", "AL-•••••-•••••-…", new Vector2(28, -311), 564, 80,
                InputField.ContentType.Alphanumeric);
        }

        /// <summary>
        /// The area's own Image is the transition target, and the text and placeholder are inset 12
        /// units left and right and 4 units top and bottom.
        /// </summary>
        private InputField Field(string name, string placeholder, Vector2 position, float width, int limit,
            InputField.ContentType contentType)
        {
            var area = At(name, position, new Vector2(width, 41));
            var backing = Paint(area, Ink);
            var input = area.gameObject.AddComponent<InputField>();
            input.targetGraphic = backing;
            input.textComponent = TextInside(area, "", 18, Color.white);
            input.textComponent.rectTransform.offsetMin = new Vector2(12, 4);
            input.textComponent.rectTransform.offsetMax = new Vector2(-12, -4);
            input.characterLimit = limit;
            input.contentType = contentType;
            input.placeholder = TextInside(area, placeholder, 16, Muted);
            input.placeholder.rectTransform.offsetMin = new Vector2(12, 4);
            input.placeholder.rectTransform.offsetMax = new Vector2(-12, -4);
            return input;
        }

        /// <summary>
        /// verify true signs in with the emailed code; false asks for a code. The task is discarded
        /// because AccountOperation handles its own errors and releases the lock.
        /// </summary>
        private void BeginAccountOperation(bool verify)
        {
            if (license == null || pending != null || !RequireTerms()) return;
            HideTransfer();
            StartOperation();
            _ = AccountOperation(verify, pending.Token);
        }

        /// <summary>
        /// After each await it checks the token, because Dismiss or OnDestroy may have cancelled it
        /// and the screen may already be gone.
        /// </summary>
        private async Task AccountOperation(bool verify, CancellationToken token)
        {
            try
            {
                if (verify) await license.VerifyEmailCode(email.text, otp.text, token);
                else
                {
                    // Maps the UI language to a code for the email, with Russian used for any
                    // language that is neither Chinese nor English.
                    var language = Loc.Current == UiLanguage.SimplifiedChinese ? "zh" :
                        Loc.Current == UiLanguage.English ? "en" : "ru";
                    await license.RequestEmailCode(email.text, language, token);
                }
                if (token.IsCancellationRequested) return;
                // The code field is cleared after both sending and verifying, so an old code is
                // never sent again.
                otp.text = "";
                if (verify)
                {
                    UpdateAccountLabel();
                    Status("Вход выполнен. Введите ключ активации из заказа.", false);
                    EventSystem.current?.SetSelectedGameObject(key.gameObject);
                }
                else
                {
                    Status("Проверьте почту и введите шестизначный код.", false);
                    EventSystem.current?.SetSelectedGameObject(otp.gameObject);
                }
            }
            catch (Exception error)
            {
                // Failures after cancellation are dropped silently; the finally block always
                // releases the lock.
                if (!token.IsCancellationRequested) ShowNetworkError(error);
            }
            finally
            {
                EndOperation();
            }
        }

        private void ActivateOnline()
        {
            if (license == null || pending != null) return;
            // An empty or blank key with an existing lease means a one-day renewal instead of an
            // activation, and that path skips the terms check.
            var renew = license.HasLease && string.IsNullOrWhiteSpace(key.text);
            if (!renew && !RequireTerms()) return;
            HideTransfer();
            Status("Проверяем ключ…");
            StartOperation();
            if (renew) _ = Renew(1, pending.Token);
            else _ = Activate(key.text, false, pending.Token);
        }

        /// <summary>
        /// For a new activation whose email field differs from SignedInEmail (trimmed, ignoring
        /// case), it first signs in with the typed code; a transfer skips this because it follows
        /// an earlier activation attempt on the same screen.
        /// </summary>
        private async Task Activate(string value, bool transfer, CancellationToken token)
        {
            try
            {
                if (!transfer && !string.Equals(email.text.Trim(), license.SignedInEmail,
                        StringComparison.OrdinalIgnoreCase))
                {
                    await license.VerifyEmailCode(email.text, otp.text, token);
                    if (token.IsCancellationRequested) return;
                    otp.text = "";
                    UpdateAccountLabel();
                }
                var response = transfer ? await license.TransferOnline(value, token) :
                    await license.ActivateOnline(value, token);
                // The server response is only saved inside Complete, so an exception from
                // AcceptActivationResponse reaches the catch below and leaves the screen open.
                if (!token.IsCancellationRequested) Complete(() => license.AcceptActivationResponse(response));
            }
            catch (CalroNiaLicense.ActivationConflict conflict)
            {
                if (token.IsCancellationRequested) return;
                // Only a fresh activation whose conflict reason is "online" opens the 30-second
                // transfer offer; "unlinked" and any other reason, or any conflict during a
                // transfer, become error messages.
                if (!transfer && conflict.Reason == "online")
                {
                    transferOfferUntil = Time.realtimeSinceStartupAsDouble + 30;
                    transferButton.gameObject.SetActive(true);
                    Status("Лицензия активна. Прежний компьютер сейчас в сети.");
                }
                else Status(conflict.Reason == "unlinked" ?
                        "Сначала войдите на прежнем компьютере и повторно введите ключ." :
                        "CalroNia на прежнем компьютере не отвечает. Запустите его и проверьте подключение к Интернету.",
                    true);
            }
            catch (Exception error)
            {
                if (!token.IsCancellationRequested) ShowNetworkError(error);
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// The first click relabels the button and warns; a second click inside the 30-second
        /// window starts the transfer with the current key, and an expired window returns with no
        /// message because Update already handles expiry.
        /// </summary>
        private void ConfirmTransfer()
        {
            if (license == null || pending != null || !RequireTerms() || Time.realtimeSinceStartupAsDouble >= transferOfferUntil)
                return;
            if (!transferConfirmed)
            {
                transferConfirmed = true;
                transferButton.GetComponentInChildren<Text>().text = Loc.T("Подтвердить перенос");
                Status("Прежний компьютер потеряет доступ. Подтвердите перенос на этот компьютер.");
                return;
            }
            HideTransfer();
            StartOperation();
            Status("Ожидаем подтверждение от прежнего компьютера…");
            _ = Activate(key.text, true, pending.Token);
        }

        private void HideTransfer()
        {
            transferConfirmed = false;
            transferOfferUntil = 0;
            // The state is reset even when the button doesn't exist yet.
            if (transferButton == null) return;
            transferButton.GetComponentInChildren<Text>(true).text = Loc.T("Перенести лицензию");
            transferButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Clears both offline arming states so a half-done two-click action can't complete after
        /// an online call, then locks the form; callers read pending.Token right after this
        /// returns.
        /// </summary>
        private void StartOperation()
        {
            awaitingOfflineConfirmation = false;
            offlineRequestConfirmation = null;
            controls.interactable = false;
            pending = new CancellationTokenSource();
        }

        private void EndOperation()
        {
            pending?.Dispose();
            pending = null;
            // The Unity null check covers a screen that was destroyed while the call was running.
            if (controls != null) controls.interactable = true;
        }

        private void ShowNetworkError(Exception ex)
        {
            // InvalidDataException messages are shown as they are; any other failure becomes a
            // generic message that points to the request and licence files.
            Status(ex is InvalidDataException ? ex.Message :
                "Сервис недоступен. Используйте запрос и файл лицензии или повторите попытку.", true);
        }

        private void ImportFile()
        {
            Try(() =>
            {
                // A null or empty path means the picker was cancelled; with a lease the terms
                // check is skipped, and Try turns any exception from the picker or Import into an
                // error status.
                var path = SitlFilePicker.OpenFile("Выберите лицензию CalroNia",
                    "calronia-license,json,txt");
                if (!string.IsNullOrEmpty(path) && (license.HasLease || RequireTerms()))
                    Complete(() => license.Import(path));
            });
        }

        private void CopyRequest()
        {
            Try(() =>
            {
                // Like the other offline actions, renewing with an existing lease doesn't need the
                // terms to be accepted.
                if (!license.HasLease && !RequireTerms()) return;
                GUIUtility.systemCopyBuffer = license.RequestText(1);
                Status(license.HasLease ? "Запрос продления скопирован." : "Запрос скопирован. Вставьте его на странице активации.");
            });
        }

        private void ExportRequest()
        {
            Try(() =>
            {
                if (!license.HasLease && !RequireTerms()) return;
                // Opens the folder of the saved request file as a file URI, so the system file
                // browser shows where the file was written.
                Application.OpenURL(new Uri(Path.GetDirectoryName(license.ExportRequest(1))).AbsoluteUri);
                Status("Сохранён файл CalroNia.calronia-request.");
            });
        }

        private void PasteLicense()
        {
            Try(() =>
            {
                // Whatever text is on the clipboard goes to Accept; if it throws, Try shows the
                // message and the screen stays open.
                if (license.HasLease || RequireTerms())
                    Complete(() => license.Accept(GUIUtility.systemCopyBuffer));
            });
        }

        private bool RequireTerms()
        {
            // Reads the static flag each time, so a change made with the checkbox takes effect at
            // once.
            if (CalroNiaLicense.TermsAccepted) return true;
            Status("Примите пользовательское соглашение для активации.", true);
            return false;
        }

        private void UpdateAccountLabel()
        {
            var signedIn = license?.SignedInEmail;
            var verified = !string.IsNullOrEmpty(signedIn) && string.Equals(email.text.Trim(), signedIn,
                StringComparison.OrdinalIgnoreCase);
            accountLabel.text = Loc.T(verified ? "Вход выполнен" : "Электронная почта");
            accountLabel.color = verified ? Accent : Muted;
        }

        private string Introduction()
        {
            // Priority: an activation that can't poll transfers gets the re-sign-in hint first,
            // then a lease shows its expiry, and otherwise the general instructions appear.
            if (license?.HasActivation == true && !license.CanPollTransfer)
                return Loc.T("Для будущего переноса войдите по почте на этом компьютере и повторно введите действующий ключ.");
            return license?.HasLease == true ? ExpiryMessage() :
                Loc.T("Получите код на почту, войдите или создайте аккаунт и введите ключ из заказа.");
        }

        private string ExpiryMessage()
        {
            // Needs a non-null licence; the expiry is shown in local time with the current
            // culture's short date and time pattern.
            return Loc.T("Офлайн-доступ до") + " " + license.LeaseExpiry.ToLocalTime().ToString("g",
                CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The first click stores the copy-and-save action and warns; the second click runs it.
        /// keepConfirmation keeps the stored action across the Try call, while any other Try action
        /// or online call clears it and starts the sequence over.
        /// </summary>
        private void RequestForTrip()
        {
            Try(() =>
            {
                if (offlineRequestConfirmation == null)
                {
                    offlineRequestConfirmation = () =>
                    {
                        GUIUtility.systemCopyBuffer = license.RequestText(7);
                        Application.OpenURL(new Uri(Path.GetDirectoryName(license.ExportRequest(7))).AbsoluteUri);
                        Status("Запрос на 7 дней скопирован и сохранён. Срок отсчитывается от выдачи.");
                    };
                    Status("Для переноса потребуется связь с этим компьютером. Нажмите ещё раз для подтверждения.");
                }
                else
                {
                    // Cleared before it runs, so an exception inside still resets the sequence;
                    // Try reports the exception.
                    var approved = offlineRequestConfirmation;
                    offlineRequestConfirmation = null;
                    approved();
                }
            }, true);
        }

        /// <summary>
        /// The first click only arms it and shows the date seven days from now; the second click
        /// starts the seven-day renewal through StartOperation, which also withdraws an armed
        /// seven-day request.
        /// </summary>
        private void ExtendOffline()
        {
            if (pending != null || license?.HasLease != true) return;
            if (!awaitingOfflineConfirmation)
            {
                awaitingOfflineConfirmation = true;
                Status(Loc.T("Для переноса потребуется связь с этим компьютером. Нажмите ещё раз для подтверждения.") + " " +
                    DateTime.Now.AddDays(7).ToString("g", CultureInfo.CurrentCulture));
                return;
            }
            StartOperation();
            _ = Renew(7, pending.Token);
        }

        /// <summary>
        /// days 1 comes from the blank-key path in ActivateOnline and closes the screen when access
        /// is now valid, or else reports the suspension; days 7 refreshes the intro and the status
        /// with the new expiry and keeps the screen open.
        /// </summary>
        private async Task Renew(int days, CancellationToken token)
        {
            try
            {
                await license.RenewLeaseAsync(days, token);
                if (token.IsCancellationRequested) return;
                if (days == 1 && license.AccessValid) Complete(() => { });
                else if (days == 1) Status("Лицензия приостановлена до подтверждения результата переноса.", true);
                else
                {
                    accessUntil.text = ExpiryMessage();
                    Status(ExpiryMessage(), false);
                }
            }
            catch (Exception error)
            {
                if (!token.IsCancellationRequested) Status(error is InvalidDataException ? error.Message :
                    "Не удалось продлить разрешение. Проверьте подключение.", true);
            }
            finally
            {
                // Same release steps as EndOperation.
                pending?.Dispose();
                pending = null;
                if (controls != null) controls.interactable = true;
            }
        }

        /// <summary>
        /// Builds a checkbox row whose tick fills the box less 4 units on each side; the label
        /// accepts raycasts, so clicking the text also toggles it.
        /// </summary>
        private void ToggleTerms()
        {
            var row = At("Agree to terms", new Vector2(28, -673), new Vector2(560, 32));
            var box = Rect("Checkbox background", row, Vector2.up, Vector2.up, new Vector2(13, -16),
                new Vector2(26, 26));
            var tickObject = Rect("Checkbox tick", box, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-8, -8));
            var toggle = row.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = Paint(box, Ink);
            toggle.graphic = Paint(tickObject, Accent);
            var label = TextInside(row, "Я принимаю пользовательское соглашение", 15, Color.white);
            label.rectTransform.offsetMin = new Vector2(36, 0);
            label.raycastTarget = true;
            // Starts from the saved flag without notification, so building the row never writes
            // the acceptance.
            toggle.SetIsOnWithoutNotify(CalroNiaLicense.TermsAccepted);
            toggle.onValueChanged.AddListener(value =>
            {
                try
                {
                    if (value) CalroNiaLicense.AcceptTerms();
                    else CalroNiaLicense.ClearTermsAcceptance();
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
                    error is InvalidDataException)
                {
                    // If saving the choice fails with a file or data error, the checkbox returns
                    // to the real flag quietly and the message is shown; other exception types are
                    // not caught here.
                    toggle.SetIsOnWithoutNotify(CalroNiaLicense.TermsAccepted);
                    Status(error.Message, true);
                }
            });
        }

        /// <summary>
        /// Reads StreamingAssets/Legal/&lt;kind&gt;-&lt;language&gt;.txt, for example terms-en.txt,
        /// before building anything, so a missing file leaves the card untouched.
        /// </summary>
        private void ShowLegal(string kind)
        {
            try
            {
                var language = Loc.Current == UiLanguage.SimplifiedChinese ? "zh" :
                    Loc.Current == UiLanguage.English ? "en" : "ru";
                var text = File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Legal",
                    kind + "-" + language + ".txt"));
                var document = Rect("Legal document", card, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                legal = document.gameObject;
                Paint(document, Card);
                var viewport = Rect("Legal scroll", document, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                viewport.offsetMin = new Vector2(25, 82);
                viewport.offsetMax = new Vector2(-25, -24);
                Paint(viewport, Ink);
                viewport.gameObject.AddComponent<RectMask2D>();
                var scroll = viewport.gameObject.AddComponent<ScrollRect>();
                scroll.horizontal = false;
                scroll.viewport = viewport;
                var content = Rect("Legal scroll content", viewport, Vector2.up, Vector2.one, Vector2.zero,
                    Vector2.zero);
                content.pivot = Vector2.up;
                var body = TextInside(content, "", 16, Color.white);
                body.text = text;
                body.rectTransform.offsetMin = new Vector2(12, 12);
                body.rectTransform.offsetMax = new Vector2(-12, -12);
                body.alignment = TextAnchor.UpperLeft;
                // Forces a layout pass so viewport.rect holds its real size before the text is
                // measured.
                Canvas.ForceUpdateCanvases();
                const float width = 40;
                // Measures at the viewport width less 24 for the 12-unit padding on each side, and
                // at least 40; for a 570-wide viewport that is 546. The height is divided by
                // pixelsPerUnit to get canvas units.
                var settings = body.GetGenerationSettings(new Vector2(Mathf.Max(width, viewport.rect.width - 24),
                    0));
                var height = new TextGenerator().GetPreferredHeight(text, settings) / body.pixelsPerUnit;
                // The content is at least as tall as the viewport and gets 40 extra units for the
                // padding.
                content.sizeDelta = new Vector2(0, Mathf.Max(viewport.rect.height, height + 40));
                scroll.content = content;
                scroll.verticalNormalizedPosition = 1;
                // Created on the card, then moved into the document so the hide loop below leaves
                // it visible.
                var closeButton = Button("Закрыть", new Vector2(28, -743), 150, CloseLegal, false);
                closeButton.transform.SetAsLastSibling();
                closeButton.transform.SetParent(document, false);
                // Hides every other card child, including the form group and the status, while the
                // document covers the card.
                foreach (Transform child in card)
                    if (child != document) child.gameObject.SetActive(false);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                CloseLegal();
                Status("Текст документа не найден.", true);
            }
        }

        private void CloseLegal()
        {
            // Does nothing when no document is open, so the read-failure catch in ShowLegal can
            // call it safely.
            if (legal == null) return;
            foreach (Transform child in card)
                if (child.gameObject != legal) child.gameObject.SetActive(true);
            // Destroy takes effect at the end of the frame, so legal is set to null at once for
            // Update and the next ShowLegal.
            Destroy(legal);
            legal = null;
        }

        private void OpenActivationPage()
        {
            // "activate" is resolved against the service base URI by the normal relative-URI
            // rules, so whether the base ends with a slash decides which path segment it replaces.
            Try(() => Application.OpenURL(new Uri(CalroNiaLicense.Service(), "activate").AbsoluteUri));
        }

        /// <summary>
        /// save runs first; if it throws, nothing after it runs and the caller's catch shows the
        /// error. launch is cleared before Hide so it runs only once.
        /// </summary>
        private void Complete(Action save)
        {
            save();
            key.text = "";
            var continueSimulation = launch;
            launch = null;
            Hide();
            continueSimulation?.Invoke();
        }

        /// <summary>
        /// Shared guard for the synchronous actions: it does nothing without a licence or while a
        /// call runs, withdraws the transfer offer and the ExtendOffline arming, and turns any
        /// exception into an error status.
        /// </summary>
        private void Try(Action action, bool keepConfirmation = false)
        {
            if (license == null || pending != null) return;
            HideTransfer();
            awaitingOfflineConfirmation = false;
            if (!keepConfirmation) offlineRequestConfirmation = null;
            try { action(); }
            catch (Exception error) { Status(error.Message, true); }
        }

        /// <summary>
        /// Non-error status shown by code outside this class.
        /// </summary>
        internal void ShowActivationStatus(string message)
        {
            Status(message);
        }

        /// <summary>
        /// Saves the text and error flag before the null check, so calls made before the label
        /// exists are still restored later.
        /// </summary>
        private void Status(string value, bool error = false)
        {
            statusText = value;
            statusError = error;
            if (status == null) return;
            status.text = Loc.T(value);
            status.color = error ? Error : Muted;
        }

        private void ChangeLanguage(UiLanguage selected)
        {
            // Blocked while a call runs, because the rebuild would replace the controls that the
            // call's continuation updates.
            if (pending != null || selected == Loc.Current) return;
            var typedKey = key.text;
            var typedEmail = email.text;
            var typedCode = otp.text;
            var message = statusText;
            var error = statusError;
            Loc.Set(selected);
            refreshLanguage?.Invoke();
            // Deactivated first because Destroy waits until the end of the frame; without this the
            // old canvas would draw above the new one for a frame.
            screenRoot.SetActive(false);
            Destroy(screenRoot);
            // Rebuilds with the same callbacks; launch is still set, because Complete would have
            // destroyed this screen.
            Initialize(license, message, launch, dismiss, refreshLanguage);
            // Typed values come back without notification, so the edit listeners don't fire; the
            // final Status call restores the original error flag.
            email.SetTextWithoutNotify(typedEmail);
            otp.SetTextWithoutNotify(typedCode);
            key.SetTextWithoutNotify(typedKey);
            Status(message, error);
        }

        private void Update()
        {
            FitCard();
            // Runs every frame so the label follows sign-in changes made outside this screen.
            if (license != null && accountLabel != null && !string.IsNullOrEmpty(email.text)) UpdateAccountLabel();
            // When the 30-second transfer window passes, the button is withdrawn and the user is
            // asked to check the key again.
            if (transferOfferUntil > 0 && Time.realtimeSinceStartupAsDouble >= transferOfferUntil)
            {
                HideTransfer();
                Status("Проверьте ключ ещё раз, чтобы обновить состояние подключения.");
            }
            if (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false)
            {
                // Escape closes an open legal document first, and dismisses the screen only when
                // no document is open.
                if (legal != null) CloseLegal();
                else Dismiss();
            }
        }

        private void FitCard()
        {
            var parent = (RectTransform)card.parent;
            // The scale is the smaller of 1 and how well the card fits with 12 units of margin on
            // each side; for a 1280×600 canvas that is min(1, 2.03, 0.72) = 0.72, kept between 0.1
            // and 1.
            var scale = Mathf.Min(1, (parent.rect.width - 24) / 620, (parent.rect.height - 24) / 799);
            card.localScale = Vector3.one * Mathf.Clamp(scale, .1f, 1);
        }

        private void Dismiss()
        {
            // Cancelling makes awaited continuations return early instead of touching the
            // destroyed UI.
            pending?.Cancel();
            key.text = "";
            Hide();
            dismiss?.Invoke();
        }

        private void Hide()
        {
            // Clears the keyboard focus and deactivates the host at once; the destroy later also
            // runs OnDestroy.
            EventSystem.current?.SetSelectedGameObject(null);
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            pending?.Cancel();
        }

        /// <summary>
        /// Parents first, then sets anchors; sizeDelta adds to the anchor span, so zero with
        /// stretched anchors fills the parent.
        /// </summary>
        internal static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max,
            Vector2 position, Vector2 size)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            var rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        private RectTransform At(string name, Vector2 position, Vector2 size)
        {
            // Anchored and pivoted at the card's top-left, so a position such as (28, -170) puts
            // the element's top-left corner 28 units right and 170 down.
            var rect = Rect(name, card, Vector2.up, Vector2.up, position, size);
            rect.pivot = Vector2.up;
            rect.anchoredPosition = position;
            return rect;
        }

        internal static Image Paint(RectTransform rect, Color color)
        {
            // Returns the Image so callers can use it as a transition target or toggle graphic.
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// Text stretches over its parent, and raycasts are off so clicks reach the button or field
        /// underneath.
        /// </summary>
        private Text TextInside(RectTransform parent, string value, int size, Color color)
        {
            var rect = Rect("Label", parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var field = rect.gameObject.AddComponent<Text>();
            field.font = font;
            field.text = Loc.T(value);
            field.fontSize = size;
            field.color = color;
            field.alignment = TextAnchor.MiddleLeft;
            field.supportRichText = field.raycastTarget = false;
            return field;
        }

        private Text Label(string value, Vector2 position, Vector2 size, int fontSize, Color color)
        {
            // Puts a text block at a top-left position on the card.
            return TextInside(At("Text block", position, size), value, fontSize, color);
        }

        /// <summary>
        /// The caption also names the GameObject; highlighted buttons swap to an Accent fill with
        /// Ink text, and best-fit shrinks long captions from size 15 down to size 10.
        /// </summary>
        private Button Button(string caption, Vector2 position, float width, Action handler,
            bool highlight = false, float height = 43)
        {
            var area = At(caption, position, new Vector2(width, height));
            var image = Paint(area, highlight ? Accent : Ink);
            var button = area.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => handler());
            var labelText = TextInside(area, caption, 15, highlight ? Ink : Color.white);
            labelText.alignment = TextAnchor.MiddleCenter;
            labelText.resizeTextForBestFit = true;
            labelText.resizeTextMinSize = 10;
            labelText.resizeTextMaxSize = 15;
            return button;
        }
    }
}
