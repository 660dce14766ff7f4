/*
 * Runs a logic node that turns a meter reading into consumption figures for today, yesterday, this
 * and last week, this month, this year, each month of this and last year, and last year's total.
 * Each Execute first refreshes the licence state, which a scheduler tick also does every 60
 * seconds. Licensed runs then bring in stored state once, detect a counter swap, roll over any
 * passed month, year, week and day, and recompute the running totals. All state lives in the
 * persistence service as invariant strings, and the month outputs mirror the "DiesesJahrMonatN"
 * and "LetztesJahrMonatN" keys. Period boundaries get their reading either from the last stored
 * reading or, in interpolation mode, by linear interpolation between the last and the current
 * reading.
 */
using System;
using System.Globalization;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace evrelia.Logic.Verbrauchszaehler.Nodes
{
    /// <summary>
    /// Holds only a few flags and the swap-confirmation counters in memory, so after a restart the
    /// swap counting starts from zero while all period data is read back from persistence.
    /// </summary>
    public class Node : LogicNodeBase
    {
        /// <summary>
        /// Kept from the constructor; the three services below are fetched from it once and used
        /// for the node's whole lifetime.
        /// </summary>
        private readonly INodeContext _context;
        private readonly ITypeService _typeService;
        private readonly IPersistenceService _persistenceService;
        private readonly ISchedulerService _schedulerService;

        /// <summary>
        /// Stays true until the first licensed Execute has migrated old data and pushed the stored
        /// month values to the outputs; it is never set back, not even by a reset.
        /// </summary>
        private bool _datennichtGeladen = true;

        // Lizenzprüfung
        private SchedulerToken _lizenzToken;
        /// <summary>
        /// Result of the last licence refresh: a valid key or a running trial; Execute does nothing
        /// while it is false.
        /// </summary>
        private bool _isLicensed = false;
        /// <summary>
        /// Result of the last key check; once true, it is only checked again when the key input is
        /// set anew.
        /// </summary>
        private bool _keyGueltig = false;
        /// <summary>
        /// Forces one key check on the first refresh, even when the key input was never set.
        /// </summary>
        private bool _lizenzNochNiePrueft = true;
        /// <summary>
        /// Starts at MinValue, so the 60-second retry condition is met on the very first refresh.
        /// </summary>
        private DateTime _letzteLizenzPruefung = DateTime.MinValue;
        private const double LIZENZ_RETRY_SEK = 60.0;

        // Testzeitraum
        private const double TRIAL_STUNDEN = 12;
        /// <summary>
        /// Lets the trial start be read from persistence only once; later calls use the cached
        /// value.
        /// </summary>
        private bool _ersterStartGeladen = false;
        private DateTime _ersterStart = DateTime.MinValue;

        // Zählerwechsel-Erkennung
        private const int ZAEHLERWECHSEL_BESTAETIGUNGEN = 3;
        /// <summary>
        /// Counts lower readings in a row that confirm a counter swap; three are needed before the
        /// drop is accepted.
        /// </summary>
        private int _wechselAnzahl = 0;
        /// <summary>
        /// First reading of the current confirmation run; it becomes the new baseline once the swap
        /// is accepted.
        /// </summary>
        private double _wechselErsterWert = 0;
        /// <summary>
        /// Previous reading in the run; a reading below it starts the run again.
        /// </summary>
        private double _wechselLetzterWert = 0;

        // Inputs
        [InputAttribute(DisplayOrder = 1, IsInput = true)] public DoubleValueObject ZaehlerstandAktuell { get; private set; }
        /// <summary>
        /// Trigger is created but not read anywhere below; each Execute works the same whether or
        /// not it is set.
        /// </summary>
        [InputAttribute(DisplayOrder = 2, IsInput = false, IsDefaultShown = false)] public BoolValueObject Trigger { get; private set; }
        [InputAttribute(DisplayOrder = 3, IsInput = false, IsDefaultShown = false)] public BoolValueObject ZaehlerstandZuruecksetzen { get; private set; }
        [ParameterAttribute(DisplayOrder = 4, IsDefaultShown = false)] public EnumValueObject Berechnungsmodus { get; private set; }
        [InputAttribute(DisplayOrder = 5, IsDefaultShown = true, IsInput = false)] public StringValueObject LizenzKey { get; private set; }

        // Outputs Verbrauch für jeden Monat
        [OutputAttribute(DisplayOrder = 1)] public DoubleValueObject DiesesJahrJanuar { get; private set; }
        [OutputAttribute(DisplayOrder = 2)] public DoubleValueObject DiesesJahrFebruar { get; private set; }
        [OutputAttribute(DisplayOrder = 3)] public DoubleValueObject DiesesJahrMaerz { get; private set; }
        [OutputAttribute(DisplayOrder = 4)] public DoubleValueObject DiesesJahrApril { get; private set; }
        [OutputAttribute(DisplayOrder = 5)] public DoubleValueObject DiesesJahrMai { get; private set; }
        [OutputAttribute(DisplayOrder = 6)] public DoubleValueObject DiesesJahrJuni { get; private set; }
        [OutputAttribute(DisplayOrder = 7)] public DoubleValueObject DiesesJahrJuli { get; private set; }
        [OutputAttribute(DisplayOrder = 8)] public DoubleValueObject DiesesJahrAugust { get; private set; }
        [OutputAttribute(DisplayOrder = 9)] public DoubleValueObject DiesesJahrSeptember { get; private set; }
        [OutputAttribute(DisplayOrder = 10)] public DoubleValueObject DiesesJahrOktober { get; private set; }
        [OutputAttribute(DisplayOrder = 11)] public DoubleValueObject DiesesJahrNovember { get; private set; }
        [OutputAttribute(DisplayOrder = 12)] public DoubleValueObject DiesesJahrDezember { get; private set; }

        // Outputs Verbrauch
        [OutputAttribute(DisplayOrder = 13)] public DoubleValueObject VerbrauchHeute { get; private set; }
        [OutputAttribute(DisplayOrder = 14)] public DoubleValueObject VerbrauchGestern { get; private set; }
        [OutputAttribute(DisplayOrder = 15)] public DoubleValueObject VerbrauchDieseWoche { get; private set; }
        [OutputAttribute(DisplayOrder = 16)] public DoubleValueObject VerbrauchLetzteWoche { get; private set; }
        [OutputAttribute(DisplayOrder = 17)] public DoubleValueObject VerbrauchDiesenMonat { get; private set; }
        [OutputAttribute(DisplayOrder = 18)] public DoubleValueObject VerbrauchDiesesJahr { get; private set; }

        // Outputs Verbrauch letztes Jahr
        [OutputAttribute(DisplayOrder = 19)] public DoubleValueObject LetztesJahrJanuar { get; private set; }
        [OutputAttribute(DisplayOrder = 20)] public DoubleValueObject LetztesJahrFebruar { get; private set; }
        [OutputAttribute(DisplayOrder = 21)] public DoubleValueObject LetztesJahrMaerz { get; private set; }
        [OutputAttribute(DisplayOrder = 22)] public DoubleValueObject LetztesJahrApril { get; private set; }
        [OutputAttribute(DisplayOrder = 23)] public DoubleValueObject LetztesJahrMai { get; private set; }
        [OutputAttribute(DisplayOrder = 24)] public DoubleValueObject LetztesJahrJuni { get; private set; }
        [OutputAttribute(DisplayOrder = 25)] public DoubleValueObject LetztesJahrJuli { get; private set; }
        [OutputAttribute(DisplayOrder = 26)] public DoubleValueObject LetztesJahrAugust { get; private set; }
        [OutputAttribute(DisplayOrder = 27)] public DoubleValueObject LetztesJahrSeptember { get; private set; }
        [OutputAttribute(DisplayOrder = 28)] public DoubleValueObject LetztesJahrOktober { get; private set; }
        [OutputAttribute(DisplayOrder = 29)] public DoubleValueObject LetztesJahrNovember { get; private set; }
        [OutputAttribute(DisplayOrder = 30)] public DoubleValueObject LetztesJahrDezember { get; private set; }
        [OutputAttribute(DisplayOrder = 31)] public DoubleValueObject LetztesJahrGesamt { get; private set; }

        // Outputs Lizenz
        [OutputAttribute(DisplayOrder = 100, IsDefaultShown = true)] public BoolValueObject LizenzGueltig { get; private set; }
        [OutputAttribute(DisplayOrder = 101, IsDefaultShown = true)] public StringValueObject MacAdresse { get; private set; }
        [OutputAttribute(DisplayOrder = 102, IsDefaultShown = true)] public StringValueObject LizenzStatus { get; private set; }

        /// <summary>
        /// Creates every input and output through the type service, writes the machine id and a
        /// waiting status at once, and schedules the first licence tick five seconds later. A
        /// scheduler failure is swallowed, so the node still runs, and Execute still refreshes the
        /// licence itself.
        /// </summary>
        public Node(INodeContext context) : base(context)
        {
            _context = context;
            _typeService = context.GetService<ITypeService>();
            _persistenceService = context.GetService<IPersistenceService>();
            _schedulerService = context.GetService<ISchedulerService>();

            ZaehlerstandAktuell = _typeService.CreateDouble("NUMBER", "Zählerstand aktuell");
            Trigger = _typeService.CreateBool("BOOL", "Trigger", false);
            ZaehlerstandZuruecksetzen = _typeService.CreateBool("BOOL", "Zählerstand zurücksetzen", false);
            Berechnungsmodus = _typeService.CreateEnum("BerechnungsmodusEnum", "Berechnungsmodus", new string[] { "Standard", "Interpolation" }, "Standard");
            LizenzKey = _typeService.CreateString("STRING", "Lizenzschlüssel", "");

            DiesesJahrJanuar = _typeService.CreateDouble("NUMBER", "Dieses Jahr Januar", 0);
            DiesesJahrFebruar = _typeService.CreateDouble("NUMBER", "Dieses Jahr Februar", 0);
            DiesesJahrMaerz = _typeService.CreateDouble("NUMBER", "Dieses Jahr März", 0);
            DiesesJahrApril = _typeService.CreateDouble("NUMBER", "Dieses Jahr April", 0);
            DiesesJahrMai = _typeService.CreateDouble("NUMBER", "Dieses Jahr Mai", 0);
            DiesesJahrJuni = _typeService.CreateDouble("NUMBER", "Dieses Jahr Juni", 0);
            DiesesJahrJuli = _typeService.CreateDouble("NUMBER", "Dieses Jahr Juli", 0);
            DiesesJahrAugust = _typeService.CreateDouble("NUMBER", "Dieses Jahr August", 0);
            DiesesJahrSeptember = _typeService.CreateDouble("NUMBER", "Dieses Jahr September", 0);
            DiesesJahrOktober = _typeService.CreateDouble("NUMBER", "Dieses Jahr Oktober", 0);
            DiesesJahrNovember = _typeService.CreateDouble("NUMBER", "Dieses Jahr November", 0);
            DiesesJahrDezember = _typeService.CreateDouble("NUMBER", "Dieses Jahr Dezember", 0);

            VerbrauchHeute = _typeService.CreateDouble("NUMBER", "Verbrauch heute", 0);
            VerbrauchGestern = _typeService.CreateDouble("NUMBER", "Verbrauch gestern", 0);
            VerbrauchDieseWoche = _typeService.CreateDouble("NUMBER", "Verbrauch diese Woche", 0);
            VerbrauchLetzteWoche = _typeService.CreateDouble("NUMBER", "Verbrauch letzte Woche", 0);
            VerbrauchDiesenMonat = _typeService.CreateDouble("NUMBER", "Verbrauch diesen Monat", 0);
            VerbrauchDiesesJahr = _typeService.CreateDouble("NUMBER", "Verbrauch dieses Jahr", 0);

            LetztesJahrJanuar = _typeService.CreateDouble("NUMBER", "Letztes Jahr Januar", 0);
            LetztesJahrFebruar = _typeService.CreateDouble("NUMBER", "Letztes Jahr Februar", 0);
            LetztesJahrMaerz = _typeService.CreateDouble("NUMBER", "Letztes Jahr März", 0);
            LetztesJahrApril = _typeService.CreateDouble("NUMBER", "Letztes Jahr April", 0);
            LetztesJahrMai = _typeService.CreateDouble("NUMBER", "Letztes Jahr Mai", 0);
            LetztesJahrJuni = _typeService.CreateDouble("NUMBER", "Letztes Jahr Juni", 0);
            LetztesJahrJuli = _typeService.CreateDouble("NUMBER", "Letztes Jahr Juli", 0);
            LetztesJahrAugust = _typeService.CreateDouble("NUMBER", "Letztes Jahr August", 0);
            LetztesJahrSeptember = _typeService.CreateDouble("NUMBER", "Letztes Jahr September", 0);
            LetztesJahrOktober = _typeService.CreateDouble("NUMBER", "Letztes Jahr Oktober", 0);
            LetztesJahrNovember = _typeService.CreateDouble("NUMBER", "Letztes Jahr November", 0);
            LetztesJahrDezember = _typeService.CreateDouble("NUMBER", "Letztes Jahr Dezember", 0);
            LetztesJahrGesamt = _typeService.CreateDouble("NUMBER", "Letztes Jahr Gesamt", 0);

            LizenzGueltig = _typeService.CreateBool("BOOL", "Lizenz gültig", false);
            MacAdresse = _typeService.CreateString("STRING", "MAC-Adresse", "");
            LizenzStatus = _typeService.CreateString("STRING", "Lizenz-Status", "");

            // Outputs sofort beschreiben
            MacAdresse.Value = Licensing.LicenseValidator.GetMachineId();
            LizenzStatus.Value = "Warte auf Lizenzschlüssel...";

            // Lizenz-Scheduler zeitverzögert starten
            try { _lizenzToken = _schedulerService.InvokeIn(TimeSpan.FromSeconds(5), LizenzTick); }
            catch { }
        }

        /// <summary>
        /// Scheduled callback: refreshes licence and status, then schedules itself again after 60
        /// seconds. Errors in the refresh are swallowed so the chain goes on, but if scheduling
        /// itself throws, no further tick is queued.
        /// </summary>
        private void LizenzTick()
        {
            try { AktualisiereLizenzUndStatus(); } catch { }
            // Regelmäßig wiederholen
            try { _lizenzToken = _schedulerService.InvokeIn(TimeSpan.FromSeconds(LIZENZ_RETRY_SEK), LizenzTick); }
            catch { }
        }

        /// <summary>
        /// Decides whether the key must be checked again, then sets the licence flag and the status
        /// text from the key result and the trial window. Between checks the cached key result is
        /// used, so repeated Executes do not check the key each time.
        /// </summary>
        private void AktualisiereLizenzUndStatus()
        {
            // Treats a missing value and a whitespace-only value the same, as no key entered.
            bool schluesselEingegeben = LizenzKey.HasValue && !string.IsNullOrWhiteSpace(LizenzKey.Value);

            // Nicht ständig erneut prüfen – nur wenn Schlüssel geändert wurde,
            // beim ersten Mal oder nach 60s erneut, solange der Schlüssel ungültig ist
            bool neuPruefen = (!_keyGueltig && schluesselEingegeben &&
                DateTime.Now - _letzteLizenzPruefung >= TimeSpan.FromSeconds(LIZENZ_RETRY_SEK));

            // Checks when the key input was just written, on the first call, or every 60 seconds
            // while a non-empty key is still invalid.
            if (LizenzKey.WasSet || _lizenzNochNiePrueft || neuPruefen)
            {
                _lizenzNochNiePrueft = false;
                _letzteLizenzPruefung = DateTime.Now;
                string eingabe = LizenzKey.HasValue ? LizenzKey.Value : "";
                // An absent key is passed on as an empty string, so the validator always gets a
                // non-null argument.
                _keyGueltig = Licensing.LicenseValidator.IsValidLicense(eingabe);
            }

            // Called on every refresh so the trial start is stamped on the first one, even if a
            // valid key is already present.
            bool imTestzeitraum = IstImTestzeitraum();
            _isLicensed = _keyGueltig || imTestzeitraum;
            LizenzGueltig.Value = _isLicensed;

            if (_keyGueltig)
                LizenzStatus.Value = "Lizenz gültig";
            else if (imTestzeitraum)
            {
                // Rounds the remaining hours up, e.g. 2.5 h elapsed of 12 gives Math.Ceiling(9.5)
                // = 10 h; the clamp below keeps the value from going negative.
                int restH = (int)Math.Ceiling(TRIAL_STUNDEN - (DateTime.Now - _ersterStart).TotalHours);
                if (restH < 0) restH = 0;
                LizenzStatus.Value = $"Testzeitraum – noch {restH} h";
            }
            else if (string.IsNullOrWhiteSpace(LizenzKey.HasValue ? LizenzKey.Value : ""))
                LizenzStatus.Value = "Testzeitraum abgelaufen – Lizenzschlüssel erforderlich";
            else
                LizenzStatus.Value = "Ungültige Lizenz";
        }

        /// <summary>
        /// Steps must run in this order: licence gate, reset, one-time migration and load,
        /// first-time initialisation, swap check, period rollover, running totals, and only then
        /// storing the new last reading. The rollover needs the old last reading and time to find
        /// boundary values, so those are written last.
        /// </summary>
        public override void Execute()
        {
            AktualisiereLizenzUndStatus();
            // Unlicensed runs leave all outputs and stored data untouched, and a reset request is
            // ignored too.
            if (!_isLicensed) return;

            // Zählerstand zurücksetzen
            if (ZaehlerstandZuruecksetzen.WasSet && ZaehlerstandZuruecksetzen.Value)
            {
                // Returns at once: the next run finds no stored year and initialises again from
                // the reading at hand.
                ResetAlleWerte();
                return;
            }

            var jetzt = GetAktuelleZeit();

            bool initialisieren = _datennichtGeladen;
            if (_datennichtGeladen)
            {
                // Migration must come before loading, because it can rewrite the keys that the
                // later steps read.
                MigriereAltdaten(jetzt);
                LadeAlleDaten();
                _datennichtGeladen = false;
            }

            // Zero, negative, NaN and infinite readings are rejected, so a meter that shows 0 is
            // never taken as a reading.
            bool eingabeOk = ZaehlerstandAktuell.HasValue && IstWertPlausibel(ZaehlerstandAktuell.Value);

            // A stored year of 0 means nothing is stored yet, whether after a first start or a
            // reset.
            if (GetInt("LetztesJahr") == 0)
            {
                // Without a usable reading there is no baseline, so nothing is stored until one
                // arrives.
                if (!eingabeOk) return;
                Initialisieren(jetzt, ZaehlerstandAktuell.Value);
                BerechneLaufendeVerbraeuche(jetzt, ZaehlerstandAktuell.Value);
                return;
            }

            // The last accepted reading serves both as the lower bound for the drop check and as
            // the boundary value in standard mode.
            double grenze = GetDouble("LetzterZaehlerstand");
            string grenzZeitStr = GetString("LetzterZeitpunkt");
            double endwert = grenze;
            bool endwertAktualisiert = false;

            if (eingabeOk)
            {
                double neu = ZaehlerstandAktuell.Value;

                // If no last reading is stored, the new value becomes the baseline, so it cannot
                // look like a drop.
                if (grenze <= 0) grenze = neu;

                // A lower reading is never taken straight away; it counts toward a swap only when
                // it was just written to the input, so a stale value repeated by the host is not
                // counted.
                if (neu < grenze)
                {
                    if (ZaehlerstandAktuell.WasSet && PruefeZaehlerwechsel(neu))
                    {
                        // Example: stored 1000, then new readings 5, 6, 7; the third confirms the
                        // swap, the start values are moved down by 995, and grenze becomes 5, so
                        // the reading 7 adds 2 to every running period.
                        ZaehlerwechselDurchfuehren(grenze, _wechselErsterWert);
                        grenze = _wechselErsterWert;
                        _wechselAnzahl = 0;
                        endwert = neu;
                        endwertAktualisiert = true;
                    }
                }
                else
                {
                    // Any reading at or above the last one breaks a confirmation run that was
                    // going on.
                    _wechselAnzahl = 0;
                    endwert = neu;
                    endwertAktualisiert = true;
                }
            }

            // Unconfirmed drops and unusable readings change nothing, except on the first run
            // after start, where a rollover is still done with the stored reading so that periods
            // that passed while stopped are closed.
            if (!endwertAktualisiert && !initialisieren) return;

            PeriodenwechselDurchfuehren(jetzt, endwert, grenze, grenzZeitStr);
            BerechneLaufendeVerbraeuche(jetzt, endwert);

            if (endwertAktualisiert)
            {
                // The last reading and its time are written only for an accepted value; a pending
                // drop keeps the old pair as the reference.
                SetDouble("LetzterZaehlerstand", endwert);
                SetString("LetzterZeitpunkt", jetzt.ToString("o"));
            }
        }

        /// <summary>
        /// Accepts only finite values above zero.
        /// </summary>
        private static bool IstWertPlausibel(double wert)
        {
            return !double.IsNaN(wert) && !double.IsInfinity(wert) && wert > 0;
        }

        /// <summary>
        /// Counts a run of lower readings. The run starts again when it is empty or when a reading
        /// falls below the one before it; equal or rising readings extend it. Example: 5, 4, 6, 7
        /// gives counts 1, 1, 2, 3 and returns true on 7, with 4 as the first value.
        /// </summary>
        private bool PruefeZaehlerwechsel(double wert)
        {
            if (_wechselAnzahl == 0 || wert < _wechselLetzterWert)
            {
                _wechselErsterWert = wert;
                _wechselAnzahl = 1;
            }
            else
            {
                _wechselAnzahl++;
            }
            _wechselLetzterWert = wert;
            return _wechselAnzahl >= ZAEHLERWECHSEL_BESTAETIGUNGEN;
        }

        /// <summary>
        /// Moves the day, week, month and year start values down by the drop, so that current
        /// reading minus start still includes what was used on the old counter. Closed periods
        /// (yesterday, last week) keep their own start and end and are not shifted.
        /// </summary>
        private void ZaehlerwechselDurchfuehren(double alterStand, double neuerStand)
        {
            double diff = alterStand - neuerStand;
            foreach (var key in new[] {
                "ZaehlerstandTagStart", "ZaehlerstandWocheStart",
                "ZaehlerstandMonatStart", "ZaehlerstandJahrStart" })
            {
                SetDouble(key, GetDouble(key) - diff);
            }
            // Set to the first value of the new counter; Execute then overwrites it with the
            // reading that confirmed the swap.
            SetDouble("LetzterZaehlerstand", neuerStand);
        }

        /// <summary>
        /// Sets every period start and end to the same reading, so all totals begin at 0, and
        /// stamps the date keys so no rollover fires in the same run.
        /// </summary>
        private void Initialisieren(DateTime jetzt, double zaehlerstand)
        {
            SetInt("LetzterTag", jetzt.Day);
            SetInt("LetzteWoche", GetISOWeek(jetzt));
            SetInt("LetzterMonat", jetzt.Month);
            SetInt("LetztesJahr", jetzt.Year);
            SetInt("LetztesDatum", GetDatumsSchluessel(jetzt));
            SetInt("LetzteWocheKey", GetWochenSchluessel(jetzt));

            SetDouble("ZaehlerstandTagStart", zaehlerstand);
            SetDouble("ZaehlerstandGesternStart", zaehlerstand);
            SetDouble("ZaehlerstandGesternEnde", zaehlerstand);
            SetDouble("ZaehlerstandWocheStart", zaehlerstand);
            SetDouble("ZaehlerstandLetzteWocheStart", zaehlerstand);
            SetDouble("ZaehlerstandLetzteWocheEnde", zaehlerstand);
            SetDouble("ZaehlerstandMonatStart", zaehlerstand);
            SetDouble("ZaehlerstandJahrStart", zaehlerstand);
            SetDouble("KumulierterVerbrauch", 0);
            SetDouble("LetzterZaehlerstand", zaehlerstand);
            SetString("LetzterZeitpunkt", jetzt.ToString("o"));
            _wechselAnzahl = 0;
        }

        /// <summary>
        /// Converts state written in an older layout: it builds the date and week keys when they
        /// are missing and folds a stored cumulative yearly total into the year start. It does
        /// nothing when no year is stored.
        /// </summary>
        private void MigriereAltdaten(DateTime jetzt)
        {
            int altJahr = GetInt("LetztesJahr");
            if (altJahr == 0) return;

            int altMonat = GetInt("LetzterMonat");

            if (GetInt("LetztesDatum") == 0)
            {
                // Builds the key from the stored year, month and day with the day clamped into the
                // month; if those parts are not usable, today's key is taken, so no day rollover
                // follows.
                if (altJahr >= 2000 && altMonat >= 1 && altMonat <= 12)
                {
                    int alterTagKorrigiert = SichererTag(altJahr, altMonat, GetInt("LetzterTag"));
                    SetInt("LetztesDatum", altJahr * 10000 + altMonat * 100 + alterTagKorrigiert);
                }
                else
                {
                    SetInt("LetztesDatum", GetDatumsSchluessel(jetzt));
                }
            }

            if (GetInt("LetzteWocheKey") == 0)
            {
                int altWoche = GetInt("LetzteWoche");
                // If the stored week number matches today's ISO week, the current key is used;
                // otherwise -1, which never equals a real key, so the next rollover closes the
                // week.
                SetInt("LetzteWocheKey", altWoche == GetISOWeek(jetzt)
                    ? GetWochenSchluessel(jetzt) : -1);
            }

            double alterJahrVerbrauch = GetDouble("KumulierterVerbrauch");
            if (alterJahrVerbrauch != 0)
            {
                // Example: year start 500 and cumulative 40 give a year start of 460, so at
                // reading 600 the year total is 140, the same 100 plus 40 as before.
                SetDouble("ZaehlerstandJahrStart",
                    GetDouble("ZaehlerstandJahrStart") - alterJahrVerbrauch);
                SetDouble("KumulierterVerbrauch", 0);
            }
        }

        /// <summary>
        /// Closes every period boundary that lies between the stored state and now: months in
        /// order, with December starting a year change, then the week, then the day. Each boundary
        /// reading comes from BerechneStartwert, so in standard mode the whole consumption since
        /// the last reading goes to the new period.
        /// </summary>
        private void PeriodenwechselDurchfuehren(DateTime jetzt, double aktuell,
            double letzter, string letzterZeitpunkt)
        {
            int altJahr = GetInt("LetztesJahr");
            int altMonat = GetInt("LetzterMonat");

            // With an unusable stored year or month, no month is booked; the current month is just
            // stamped.
            if (altJahr < 2000 || altMonat < 1 || altMonat > 12)
            {
                SetInt("LetztesJahr", jetzt.Year);
                SetInt("LetzterMonat", jetzt.Month);
            }
            else
            {
                // Caps the catch-up loop at 1200 months (100 years), so a far-off stored year
                // cannot make it run without end.
                const int MAX_SCHRITTE = 1200;
                int schritt = 0;
                while ((altJahr < jetzt.Year || (altJahr == jetzt.Year && altMonat < jetzt.Month))
                       && schritt++ < MAX_SCHRITTE)
                {
                    // The boundary is midnight on the first of the following month; adding a month
                    // from December crosses into January of the next year.
                    var ersterAmNachstenMonat = new DateTime(altJahr, altMonat, 1, 0, 0, 0).AddMonths(1);

                    double startwertMonatswechsel = BerechneStartwert(
                        ersterAmNachstenMonat, jetzt, aktuell, letzter, letzterZeitpunkt);

                    if (altMonat == 12)
                        JahreswechselDurchfuehren(altJahr, startwertMonatswechsel);
                    else
                        MonatswechselDurchfuehren(altMonat, ersterAmNachstenMonat, startwertMonatswechsel);

                    // Takes the year and month from the boundary itself, so the loop moves one
                    // month per pass and ends once the current month is reached.
                    altJahr = ersterAmNachstenMonat.Year;
                    altMonat = ersterAmNachstenMonat.Month;
                }
            }

            int wochenSchluessel = GetWochenSchluessel(jetzt);
            // A week key holds the ISO year and week, so the same week number in another year
            // still counts as a change.
            if (GetInt("LetzteWocheKey") != wochenSchluessel)
            {
                // The boundary reading is taken at Monday midnight of the current week, however
                // many weeks passed.
                DateTime montagDieseWoche = GetMontagDerWoche(jetzt);
                double startwertWochenwechsel = BerechneStartwert(
                    montagDieseWoche, jetzt, aktuell, letzter, letzterZeitpunkt);
                WochenwechselDurchfuehren(jetzt, wochenSchluessel, startwertWochenwechsel);
            }

            int heutigerSchluessel = GetDatumsSchluessel(jetzt);
            // The date key compares the full date, so a gap of several days still causes one
            // rollover only, with the boundary at today's midnight.
            if (GetInt("LetztesDatum") != heutigerSchluessel)
            {
                DateTime heutigerTag = jetzt.Date;
                double startwertTageswechsel = BerechneStartwert(
                    heutigerTag, jetzt, aktuell, letzter, letzterZeitpunkt);
                TageswechselDurchfuehren(jetzt, heutigerSchluessel, startwertTageswechsel);
            }
        }

        /// <summary>
        /// Books December with the boundary reading, sums the twelve stored months into last year's
        /// total, moves the months into the last-year slots, clears this year, and restarts the
        /// month and year at the boundary. The final reload copies the moved values to the outputs,
        /// since only the total output is written directly.
        /// </summary>
        private void JahreswechselDurchfuehren(int altesJahr, double grenzwert)
        {
            // Rounded to two decimals like all booked values; the year total is summed from these
            // rounded months and rounded again.
            double letzterMonatsverbrauch = Math.Round(grenzwert - GetDouble("ZaehlerstandMonatStart"), 2);
            SetMonatswert(12, letzterMonatsverbrauch, diesesJahr: true);

            double jahresverbrauch = 0;
            for (int i = 1; i <= 12; i++)
                jahresverbrauch += GetDouble($"DiesesJahrMonat{i}");
            jahresverbrauch = Math.Round(jahresverbrauch, 2);
            SetDouble("LetztesJahrGesamt", jahresverbrauch);
            LetztesJahrGesamt.Value = jahresverbrauch;

            // Month values are read again after the December write above, so December is part of
            // the copy.
            for (int i = 1; i <= 12; i++)
            {
                double wert = GetDouble($"DiesesJahrMonat{i}");
                SetDouble($"LetztesJahrMonat{i}", wert);
                SetDouble($"DiesesJahrMonat{i}", 0);
            }

            SetDouble("ZaehlerstandMonatStart", grenzwert);
            SetDouble("ZaehlerstandJahrStart", grenzwert);
            SetDouble("KumulierterVerbrauch", 0);

            // The year is written as the next one here, so the month loop in the caller and the
            // stored state agree.
            SetInt("LetztesJahr", altesJahr + 1);
            SetInt("LetzterMonat", 1);

            LadeAlleDaten();
        }

        /// <summary>
        /// Books the ended month as boundary reading minus month start and moves the month start
        /// and the stored month and year to the new month. Months outside 1 to 12 are ignored.
        /// </summary>
        private void MonatswechselDurchfuehren(int alterMonat, DateTime neuerMonatsstart, double grenzwert)
        {
            if (alterMonat < 1 || alterMonat > 12) return;

            double verbrauch = Math.Round(grenzwert - GetDouble("ZaehlerstandMonatStart"), 2);
            SetMonatswert(alterMonat, verbrauch, diesesJahr: true);
            SetDouble("ZaehlerstandMonatStart", grenzwert);
            SetInt("LetzterMonat", neuerMonatsstart.Month);
            SetInt("LetztesJahr", neuerMonatsstart.Year);
        }

        /// <summary>
        /// Turns the current week into last week, with the boundary reading as its end and as the
        /// new week start. If several weeks passed, last week spans from the old week start to this
        /// boundary.
        /// </summary>
        private void WochenwechselDurchfuehren(DateTime jetzt, int wochenSchluessel, double grenzwert)
        {
            SetDouble("ZaehlerstandLetzteWocheStart", GetDouble("ZaehlerstandWocheStart"));
            SetDouble("ZaehlerstandLetzteWocheEnde", grenzwert);
            SetDouble("ZaehlerstandWocheStart", grenzwert);
            SetInt("LetzteWocheKey", wochenSchluessel);
            SetInt("LetzteWoche", GetISOWeek(jetzt));
        }

        /// <summary>
        /// Turns today into yesterday, the same way as the week change; after a gap of several
        /// days, yesterday covers the whole gap.
        /// </summary>
        private void TageswechselDurchfuehren(DateTime jetzt, int datumsSchluessel, double grenzwert)
        {
            SetDouble("ZaehlerstandGesternStart", GetDouble("ZaehlerstandTagStart"));
            SetDouble("ZaehlerstandGesternEnde", grenzwert);
            SetDouble("ZaehlerstandTagStart", grenzwert);
            SetInt("LetztesDatum", datumsSchluessel);
            SetInt("LetzterTag", jetzt.Day);
        }

        /// <summary>
        /// Interpoliert (linear) den Zählerstand am gegebenen Zielzeitpunkt zwischen
        /// dem letzten gespeicherten Wert und dem aktuellen Eingangswert.
        /// Im Standard-Modus wird einfach der letzte Wert zurückgegeben.
        /// Im Interpolation-Modus gilt:
        ///   - Zielzeitpunkt vor dem letzten Eingangszeitpunkt: letzter Wert (kein Verbrauch in der Rückschau)
        ///   - Zielzeitpunkt nach aktuellem Eingang: aktueller Zählerstand (alle Verbräuche zählen)
        ///   - Sonst: linear zwischen letztem Wert (bei letzterZeitpunkt) und aktuellem Wert (bei aktuellerZeitpunkt)
        /// </summary>
        private double BerechneStartwert(DateTime zielZeitpunkt, DateTime aktuellerZeitpunkt,
            double aktuellerZaehlerstand, double letzterZaehlerstand, string letzterZeitpunktStr)
        {
            // Standard mode gives the boundary the last stored reading, so everything used since
            // then falls into the new period.
            if (!IstInterpolationModus()) return letzterZaehlerstand;
            if (string.IsNullOrEmpty(letzterZeitpunktStr)) return letzterZaehlerstand;

            DateTime letzterZeitpunkt;
            if (!DateTime.TryParse(letzterZeitpunktStr, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out letzterZeitpunkt))
                return letzterZaehlerstand;

            // Times are stored with DateTime.Now, so a stamp parsed as UTC is turned into local
            // time before it is compared with the local current time.
            if (letzterZeitpunkt.Kind == DateTimeKind.Utc)
                letzterZeitpunkt = letzterZeitpunkt.ToLocalTime();

            if (zielZeitpunkt <= letzterZeitpunkt) return letzterZaehlerstand;
            if (zielZeitpunkt >= aktuellerZeitpunkt) return aktuellerZaehlerstand;

            double zeitBereich = (aktuellerZeitpunkt - letzterZeitpunkt).TotalSeconds;
            double zeitZiel = (zielZeitpunkt - letzterZeitpunkt).TotalSeconds;

            // Guards against division by zero when both stamps are equal or the stored one is
            // later.
            if (zeitBereich <= 0) return aktuellerZaehlerstand;

            double zaehlerBereich = aktuellerZaehlerstand - letzterZaehlerstand;
            // Example: 100 at 22:00 and 104 at 02:00 give, for midnight, 100 + 4 × 2 h / 4 h =
            // 102.
            return letzterZaehlerstand + (zaehlerBereich * zeitZiel / zeitBereich);
        }

        private bool IstInterpolationModus()
        {
            if (!Berechnungsmodus.HasValue) return false;
            // Compares the enum's text, so any value containing "Interpolation" switches the mode.
            return (Berechnungsmodus.Value?.ToString() ?? "").Contains("Interpolation");
        }

        /// <summary>
        /// Current periods are reading minus stored start; the closed periods, yesterday and last
        /// week, are stored end minus stored start. Each is rounded to two decimals.
        /// </summary>
        private void BerechneLaufendeVerbraeuche(DateTime jetzt, double aktuellerZaehlerstand)
        {
            double tagStart = GetDouble("ZaehlerstandTagStart");
            double gesternStart = GetDouble("ZaehlerstandGesternStart");
            double gesternEnde = GetDouble("ZaehlerstandGesternEnde");
            double wocheStart = GetDouble("ZaehlerstandWocheStart");
            double letzteWocheStart = GetDouble("ZaehlerstandLetzteWocheStart");
            double letzteWocheEnde = GetDouble("ZaehlerstandLetzteWocheEnde");
            double monatStart = GetDouble("ZaehlerstandMonatStart");
            double jahrStart = GetDouble("ZaehlerstandJahrStart");

            VerbrauchHeute.Value = Math.Round(aktuellerZaehlerstand - tagStart, 2);
            VerbrauchGestern.Value = Math.Round(gesternEnde - gesternStart, 2);
            VerbrauchDieseWoche.Value = Math.Round(aktuellerZaehlerstand - wocheStart, 2);
            VerbrauchLetzteWoche.Value = Math.Round(letzteWocheEnde - letzteWocheStart, 2);
            VerbrauchDiesenMonat.Value = Math.Round(aktuellerZaehlerstand - monatStart, 2);
            VerbrauchDiesesJahr.Value = Math.Round(aktuellerZaehlerstand - jahrStart, 2);

            // Writes the running month total into the current month's slot and output, so the
            // month list tracks the live value and the booked value replaces it at the month
            // change.
            SetMonatswert(jetzt.Month, VerbrauchDiesenMonat.Value, diesesJahr: true);
        }

        /// <summary>
        /// Persists under "DiesesJahrMonatN" or "LetztesJahrMonatN" and updates the matching
        /// output; a month outside 1 to 12 is stored, but no output changes.
        /// </summary>
        private void SetMonatswert(int monat, double wert, bool diesesJahr)
        {
            string praefix = diesesJahr ? "DiesesJahr" : "LetztesJahr";
            SetDouble($"{praefix}Monat{monat}", wert);

            if (diesesJahr)
            {
                switch (monat)
                {
                    case 1: DiesesJahrJanuar.Value = wert; break;
                    case 2: DiesesJahrFebruar.Value = wert; break;
                    case 3: DiesesJahrMaerz.Value = wert; break;
                    case 4: DiesesJahrApril.Value = wert; break;
                    case 5: DiesesJahrMai.Value = wert; break;
                    case 6: DiesesJahrJuni.Value = wert; break;
                    case 7: DiesesJahrJuli.Value = wert; break;
                    case 8: DiesesJahrAugust.Value = wert; break;
                    case 9: DiesesJahrSeptember.Value = wert; break;
                    case 10: DiesesJahrOktober.Value = wert; break;
                    case 11: DiesesJahrNovember.Value = wert; break;
                    case 12: DiesesJahrDezember.Value = wert; break;
                }
            }
            else
            {
                switch (monat)
                {
                    case 1: LetztesJahrJanuar.Value = wert; break;
                    case 2: LetztesJahrFebruar.Value = wert; break;
                    case 3: LetztesJahrMaerz.Value = wert; break;
                    case 4: LetztesJahrApril.Value = wert; break;
                    case 5: LetztesJahrMai.Value = wert; break;
                    case 6: LetztesJahrJuni.Value = wert; break;
                    case 7: LetztesJahrJuli.Value = wert; break;
                    case 8: LetztesJahrAugust.Value = wert; break;
                    case 9: LetztesJahrSeptember.Value = wert; break;
                    case 10: LetztesJahrOktober.Value = wert; break;
                    case 11: LetztesJahrNovember.Value = wert; break;
                    case 12: LetztesJahrDezember.Value = wert; break;
                }
            }
        }

        /// <summary>
        /// Zeroes all outputs and deletes all stored period keys. Licence state and the stored
        /// trial start are not in the list, so a reset keeps them.
        /// </summary>
        private void ResetAlleWerte()
        {
            DiesesJahrJanuar.Value = 0; DiesesJahrFebruar.Value = 0; DiesesJahrMaerz.Value = 0;
            DiesesJahrApril.Value = 0; DiesesJahrMai.Value = 0; DiesesJahrJuni.Value = 0;
            DiesesJahrJuli.Value = 0; DiesesJahrAugust.Value = 0; DiesesJahrSeptember.Value = 0;
            DiesesJahrOktober.Value = 0; DiesesJahrNovember.Value = 0; DiesesJahrDezember.Value = 0;
            VerbrauchHeute.Value = 0; VerbrauchGestern.Value = 0; VerbrauchDieseWoche.Value = 0;
            VerbrauchLetzteWoche.Value = 0; VerbrauchDiesenMonat.Value = 0; VerbrauchDiesesJahr.Value = 0;
            LetztesJahrJanuar.Value = 0; LetztesJahrFebruar.Value = 0; LetztesJahrMaerz.Value = 0;
            LetztesJahrApril.Value = 0; LetztesJahrMai.Value = 0; LetztesJahrJuni.Value = 0;
            LetztesJahrJuli.Value = 0; LetztesJahrAugust.Value = 0; LetztesJahrSeptember.Value = 0;
            LetztesJahrOktober.Value = 0; LetztesJahrNovember.Value = 0; LetztesJahrDezember.Value = 0;
            LetztesJahrGesamt.Value = 0;

            // LetztesJahr is among these keys; once it is gone, GetInt returns 0 and the next
            // Execute initialises again.
            foreach (var key in new[] {
                "LetzterTag", "LetzteWoche", "LetzterMonat", "LetztesJahr",
                "ZaehlerstandTagStart", "ZaehlerstandGesternStart", "ZaehlerstandGesternEnde",
                "ZaehlerstandWocheStart", "ZaehlerstandLetzteWocheStart", "ZaehlerstandLetzteWocheEnde",
                "ZaehlerstandMonatStart", "ZaehlerstandJahrStart", "LetzterZaehlerstand",
                "LetzterZeitpunkt", "KumulierterVerbrauch", "LetztesDatum", "LetzteWocheKey"
            })
            {
                DeleteIfExists(key);
            }

            for (int i = 1; i <= 12; i++)
            {
                DeleteIfExists($"DiesesJahrMonat{i}");
                DeleteIfExists($"LetztesJahrMonat{i}");
            }
            DeleteIfExists("LetztesJahrGesamt");

            // Drops any pending swap run, so readings after a reset are not counted toward it.
            _wechselAnzahl = 0;
        }

        /// <summary>
        /// Copies the stored month values and the last-year total into the outputs, without
        /// changing any stored data.
        /// </summary>
        private void LadeAlleDaten()
        {
            for (int i = 1; i <= 12; i++)
            {
                double diesesJahr = GetDouble($"DiesesJahrMonat{i}");
                double letztesJahr = GetDouble($"LetztesJahrMonat{i}");
                SetMonatswert(i, diesesJahr, diesesJahr: true);
                SetMonatswert(i, letztesJahr, diesesJahr: false);
            }
            LetztesJahrGesamt.Value = GetDouble("LetztesJahrGesamt");
        }

        private int SichererTag(int jahr, int monat, int tag)
        {
            // An unusable year or month gives day 1.
            if (jahr < 1 || monat < 1 || monat > 12) return 1;
            int maxTage = DateTime.DaysInMonth(jahr, monat);
            // Clamps the day into the month, e.g. day 31 in April gives 30 and day 0 gives 1.
            return Math.Min(Math.Max(1, tag), maxTage);
        }

        private bool IstImTestzeitraum()
        {
            // On the first call the trial start is read; if it is missing or cannot be parsed, the
            // current time is stored as the start.
            if (!_ersterStartGeladen)
            {
                string s = GetString("ErsterStart");
                DateTime ersterStart;
                if (string.IsNullOrEmpty(s) ||
                    !DateTime.TryParse(s, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out ersterStart))
                {
                    ersterStart = DateTime.Now;
                    SetString("ErsterStart", ersterStart.ToString("o"));
                }
                _ersterStart = ersterStart;
                _ersterStartGeladen = true;
            }
            // The trial lasts while less than 12 hours have passed since the stored start.
            return (DateTime.Now - _ersterStart) < TimeSpan.FromHours(TRIAL_STUNDEN);
        }

        private void DeleteIfExists(string key)
        {
            try
            {
                // Deletes only keys that are present; any error is swallowed, so a reset goes
                // through all remaining keys.
                if (_persistenceService.GetValue(this, key) != null)
                    _persistenceService.DeleteValue(this, key);
            }
            catch { }
        }

        private void SetDouble(string key, double value)
        {
            // "G17" with the invariant culture keeps the full double precision and a dot as
            // separator, which GetDouble parses back. A communication error drops the write
            // without notice.
            try { _persistenceService.SetValue(this, key, value.ToString("G17", CultureInfo.InvariantCulture)); }
            catch (CommunicationException) { }
        }

        /// <summary>
        /// A missing or unparsable value returns 0, the same as "not stored". For LetztesJahr,
        /// that starts initialisation. A failed read is passed on, so Execute stops before it
        /// overwrites anything.
        /// </summary>
        private double GetDouble(string key)
        {
            string s = _persistenceService.GetValue(this, key);
            if (string.IsNullOrEmpty(s)) return 0;
            double v;
            if (double.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out v)) return v;
            return 0;
        }

        private void SetInt(string key, int value)
        {
            try { _persistenceService.SetValue(this, key, value.ToString()); }
            catch (CommunicationException) { }
        }

        private int GetInt(string key)
        {
            // Missing or non-numeric text gives 0, the same value used to mean "nothing stored"; a
            // read failure is passed on because there is no catch here.
            string s = _persistenceService.GetValue(this, key);
            if (string.IsNullOrEmpty(s)) return 0;
            int v;
            if (int.TryParse(s, out v)) return v;
            return 0;
        }

        private void SetString(string key, string value)
        {
            try { _persistenceService.SetValue(this, key, value ?? ""); }
            catch (CommunicationException) { }
        }

        private string GetString(string key)
        {
            // A null value or a communication error both give an empty string, which callers treat
            // as nothing stored.
            try { return _persistenceService.GetValue(this, key) ?? ""; }
            catch (CommunicationException) { }
            return "";
        }

        private static int GetISOWeek(DateTime datum)
        {
            // Moving Monday to Wednesday forward by three days makes the first-four-day-week rule
            // give the ISO week number, including week 53 for early January days that belong to
            // the previous year.
            var cal = CultureInfo.InvariantCulture.Calendar;
            var day = cal.GetDayOfWeek(datum);
            if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
                datum = datum.AddDays(3);
            return cal.GetWeekOfYear(datum, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        private static int GetISOYear(DateTime datum)
        {
            // Maps Monday to 0 through Sunday to 6; the Thursday of the same week decides the ISO
            // year. A Friday on 1 January gives wd 4, so that Thursday is 31 December and the week
            // counts in the previous year.
            int wd = ((int)datum.DayOfWeek + 6) % 7;
            DateTime donnerstag = datum.Date.AddDays(3 - wd);
            return donnerstag.Year;
        }

        private static int GetWochenSchluessel(DateTime datum)
        {
            // Joins ISO year and week as year × 100 + week, so keys differ across years and still
            // rise over time.
            return GetISOYear(datum) * 100 + GetISOWeek(datum);
        }

        private static int GetDatumsSchluessel(DateTime datum)
        {
            // Gives year × 10000 + month × 100 + day, e.g. month 3 and day 7 end in 0307; keys of
            // later dates are always larger.
            return datum.Year * 10000 + datum.Month * 100 + datum.Day;
        }

        private DateTime GetMontagDerWoche(DateTime datum)
        {
            // Days since Monday, with Sunday giving 6 instead of -1; the result is that Monday at
            // midnight.
            int daysSinceMonday = ((int)datum.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
            return datum.AddDays(-daysSinceMonday).Date;
        }

        private DateTime GetAktuelleZeit()
        {
            // Local time is the one clock used for all period logic and stored stamps.
            return DateTime.Now;
        }
    }
}
