/*
 * Tests for the meter node that build a node over a fresh temporary store file, feed inputs
 * through NodeRunner and read results from the returned output map, the node's properties or the
 * store file. Start picks a new file and optionally seeds it with lines in the layout State
 * produces, and Restart rebuilds context and node on the same file to model a reload. Kontext
 * routes every persistence call to a NodeContext on that file, but lets a test make reads throw.
 * Each test gets its own folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using evrelia.Logic.Verbrauchszaehler.Nodes;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;
using Xunit;

namespace Verbrauchszaehler.Tests
{
    /// <summary>
    /// Drives the node as the server joins it: the stand-in context on a temporary store file,
    /// inputs sent through the stand-in's NodeRunner.
    /// </summary>
    public class NodeTests : IDisposable
    {
        /// <summary>
        /// Month names indexed by month minus one, used to build output names such as "DiesesJahr"
        /// plus a name.
        /// </summary>
        private static readonly string[] Monate =
        {
            "Januar", "Februar", "Maerz", "April", "Mai", "Juni",
            "Juli", "August", "September", "Oktober", "November", "Dezember"
        };

        /// <summary>
        /// The status text expected while the trial is running.
        /// </summary>
        private const string Testzeitraum = "Testzeitraum – noch 12 h";

        /// <summary>
        /// Taken once per test instance, so month and week names stay fixed even if the clock
        /// passes midnight during a test.
        /// </summary>
        private readonly DateTime _heute = DateTime.Today;
        /// <summary>
        /// Created per test instance and removed with all its files in Dispose.
        /// </summary>
        private readonly string _ordner = Directory.CreateTempSubdirectory().FullName;

        private Node _node;
        private NodeRunner _runner;
        private string _store;
        private Kontext _kontext;

        /// <summary>The stand-in context, with store reads that fail while Lesefehler is set.</summary>
        private class Kontext : INodeContext, IPersistenceService
        {
            private readonly NodeContext _context;
            public bool Lesefehler;

            public Kontext(string store)
            {
                _context = new NodeContext(store);
            }

            public T GetService<T>()
            {
                // Hands out itself for IPersistenceService so every store read passes the
                // Lesefehler check; all other services come from the wrapped NodeContext.
                return typeof(T) == typeof(IPersistenceService) ? (T)(object)this : _context.GetService<T>();
            }

            public string GetValue(LogicNodeBase node, string key)
            {
                // Only reads fail; SetValue and DeleteValue keep passing through, so a test can
                // check that a failed load leaves the file as it was.
                if (Lesefehler)
                    throw new CommunicationException("read failed", null);
                return _context.GetService<IPersistenceService>().GetValue(node, key);
            }

            public void SetValue(LogicNodeBase node, string key, string value)
            {
                _context.GetService<IPersistenceService>().SetValue(node, key, value);
            }

            public void DeleteValue(LogicNodeBase node, string key)
            {
                _context.GetService<IPersistenceService>().DeleteValue(node, key);
            }
        }

        private void Start(params string[] storeLines)
        {
            // A new file name on every call, so a second Start in one test begins from an empty or
            // freshly seeded store.
            _store = Path.Combine(_ordner, Guid.NewGuid() + ".store");
            // Without lines no file is written, so Stored must not be called before the node has
            // saved something.
            if (storeLines.Length > 0)
                File.WriteAllLines(_store, storeLines);
            Restart();
        }

        public void Dispose()
        {
            Directory.Delete(_ordner, true);
        }

        private void Restart()
        {
            // The same store path with a new context and node, so everything in memory is lost and
            // only the file carries state over.
            _kontext = new Kontext(_store);
            _node = new Node(_kontext);
            _runner = new NodeRunner(_node);
        }

        private Dictionary<string, string> Send(string name, string value)
        {
            // ToDictionary throws if the runner reports the same output name twice.
            return _runner.Send(name, value).ToDictionary(p => p.Key, p => p.Value);
        }

        private void Readings(params string[] values)
        {
            foreach (var value in values)
                Send("ZaehlerstandAktuell", value);
        }

        private double Output(string name)
        {
            // Reads the property by name through reflection; a name that is missing or not a
            // DoubleValueObject throws.
            return ((DoubleValueObject)typeof(Node).GetProperty(name).GetValue(_node)).Value;
        }

        private string Stored(string key)
        {
            // Matching on the key plus "=" keeps "LetzteWoche" from matching "LetzteWocheKey"; the
            // first matching line wins and a missing key gives null.
            var line = File.ReadAllLines(_store).FirstOrDefault(l => l.StartsWith(key + "="));
            return line?.Substring(key.Length + 1);
        }

        /// <summary>The store as Node.cs writes it, last saved at <c>at</c>.</summary>
        private static string[] State(DateTime at, int tagStart, int wocheStart, int monatStart,
            int jahrStart, int letzter)
        {
            // The week key is ISO year times 100 plus ISO week, so week 5 of ISO year Y gives
            // Y*100+5.
            int woche = ISOWeek.GetWeekOfYear(at);
            // Yesterday's start and end are both tagStart, and last week's start and end are both
            // wocheStart, so the already closed periods read zero until a change closes them
            // again.
            return new[]
            {
                $"LetzterTag={at.Day}", $"LetzteWoche={woche}", $"LetzterMonat={at.Month}",
                $"LetztesJahr={at.Year}", $"LetztesDatum={at:yyyyMMdd}",
                $"LetzteWocheKey={ISOWeek.GetYear(at) * 100 + woche}",
                $"ZaehlerstandTagStart={tagStart}", $"ZaehlerstandGesternStart={tagStart}",
                $"ZaehlerstandGesternEnde={tagStart}", $"ZaehlerstandWocheStart={wocheStart}",
                $"ZaehlerstandLetzteWocheStart={wocheStart}", $"ZaehlerstandLetzteWocheEnde={wocheStart}",
                $"ZaehlerstandMonatStart={monatStart}", $"ZaehlerstandJahrStart={jahrStart}",
                $"LetzterZaehlerstand={letzter}", $"LetzterZeitpunkt={at:o}"
            };
        }

        [Fact]
        public void CountsTwoReadingsIntoEveryRunningPeriod()
        {
            Start();
            Send("ZaehlerstandAktuell", "1000");
            var outputs = Send("ZaehlerstandAktuell", "1012.5");

            foreach (var name in new[] { "VerbrauchHeute", "VerbrauchDieseWoche", "VerbrauchDiesenMonat",
                "VerbrauchDiesesJahr", "DiesesJahr" + Monate[_heute.Month - 1] })
            {
                // 1012.5 minus 1000 is 12.5 in every running period, since the first reading only
                // sets the baseline.
                Assert.Equal("12.5", outputs[name]);
            }
        }

        [Fact]
        public void DayAndWeekChangeCloseYesterdayAndLastWeek()
        {
            // Last saved a week ago at noon with last reading 1050, so yesterday closes as
            // 1050-1040=10, last week as 1050-1000=50, and 1060-1050=10 counts for today and this
            // week.
            Start(State(_heute.AddDays(-7).AddHours(12), 1040, 1000, 1000, 1000, 1050));
            Readings("1060");

            Assert.Equal(10, Output("VerbrauchGestern"));
            Assert.Equal(50, Output("VerbrauchLetzteWoche"));
            Assert.Equal(10, Output("VerbrauchHeute"));
            Assert.Equal(10, Output("VerbrauchDieseWoche"));
        }

        [Fact]
        public void MonthAndYearChangeCloseEveryMonthInBetween()
        {
            var november = new DateTime(_heute.Year - 1, 11, 15, 12, 0, 0);
            // November of last year is open from 900 and the year from 500, with months 1 to 10 at
            // 40 each.
            Start(State(november, 990, 990, 900, 500, 1000)
                .Concat(Enumerable.Range(1, 10).Select(m => $"DiesesJahrMonat{m}=40")).ToArray());
            // November closes as 1000-900=100 and December stays 0, the total is 1000-500=500
            // (10*40+100), and the new 100 goes only to the current month.
            Readings("1100");

            Assert.Equal(40, Output("LetztesJahrJanuar"));
            Assert.Equal(100, Output("LetztesJahrNovember"));
            Assert.Equal(0, Output("LetztesJahrDezember"));
            Assert.Equal(500, Output("LetztesJahrGesamt"));
            for (int monat = 1; monat <= 12; monat++)
                Assert.Equal(monat == _heute.Month ? 100 : 0, Output("DiesesJahr" + Monate[monat - 1]));
            Assert.Equal(100, Output("VerbrauchDiesesJahr"));
        }

        [Fact]
        public void InterpolationSplitsTheDifferenceAtMidnightWhereStandardGivesItAllToToday()
        {
            // Last saved at yesterday's midnight with last reading 1000, so the gap spans one full
            // day plus the seconds passed today.
            var gestern = State(_heute.AddDays(-1), 1000, 1000, 1000, 1000, 1000);
            Start(gestern);
            Readings("1100");
            Assert.Equal(100, Output("VerbrauchHeute"));

            Start(gestern);
            Send("Berechnungsmodus", "Interpolation");
            // The time is taken before and after the reading because the node's own clock read
            // falls between them; at noon today's share would be 100*43200/129600, about 33.3.
            double vorher = (DateTime.Now - _heute).TotalSeconds;
            Readings("1100");
            double nachher = (DateTime.Now - _heute).TotalSeconds;

            // The last reading was at yesterday's midnight, so today's share is t / (1 day + t).
            Assert.InRange(Output("VerbrauchHeute"),
                100 * vorher / (86400 + vorher) - 0.01, 100 * nachher / (86400 + nachher) + 0.01);
        }

        [Fact]
        public void MeterReplacementIsTakenOnTheThirdLowReadingInARow()
        {
            Start();
            // 5 and 6 are below 1000 and ignored, leaving today at 1000-990=10 and the stored last
            // reading at 1000.
            Readings("990", "1000", "5", "6");
            Assert.Equal(10, Output("VerbrauchHeute"));
            Assert.Equal("1000", Stored("LetzterZaehlerstand"));
            // The third low reading in a row is accepted and counts from the first one, so today
            // becomes 10 + (7-5) = 12.
            Readings("7");
            Assert.Equal(12, Output("VerbrauchHeute"));

            Start();
            // 1001 breaks the run of low readings and adds 1001-990=11, so 7 and 8 are only two
            // lows in a row.
            Readings("990", "1000", "5", "6", "1001", "7", "8");
            Assert.Equal(11, Output("VerbrauchHeute"));
            // 9 is the third low, giving 11 + (9-7) = 13.
            Readings("9");
            Assert.Equal(13, Output("VerbrauchHeute"));
        }

        [Fact]
        public void ZeroNegativeAndNaNReadingsAreIgnored()
        {
            Start();
            // A zero first reading saves nothing, so no year key appears in the store.
            Readings("0");
            Assert.Null(Stored("LetztesJahr"));

            Readings("1000", "1010");
            // The whole file is captured so the test can show that -5 and NaN change nothing in
            // it.
            string vorher = File.ReadAllText(_store);
            Readings("-5", "NaN");

            Assert.Equal(10, Output("VerbrauchHeute"));
            Assert.Equal(vorher, File.ReadAllText(_store));
        }

        [Fact]
        public void ResetClearsOutputsAndCountsButKeepsTheTrialStart()
        {
            Start();
            Readings("1000", "1010");
            string ersterStart = Stored("ErsterStart");

            Send("ZaehlerstandZuruecksetzen", "true");

            // Every double output except the input ZaehlerstandAktuell must read 0 after the
            // reset.
            Assert.All(typeof(Node).GetProperties().Where(p => p.PropertyType == typeof(DoubleValueObject)
                    && p.Name != "ZaehlerstandAktuell"),
                p => Assert.Equal(0, Output(p.Name)));
            // Only the trial start line survives; 2000 then starts a new baseline, giving 5.
            Assert.Equal(new[] { "ErsterStart=" + ersterStart }, File.ReadAllLines(_store));

            Readings("2000", "2005");
            Assert.Equal(5, Output("VerbrauchHeute"));
        }

        [Fact]
        public void RestartLoadsTheStoreAndCountsOn()
        {
            Start();
            Readings("1000", "1012.5");
            // Lines written behind the node's back, so only a real reload on Restart can show
            // them.
            File.AppendAllLines(_store, new[] { "LetztesJahrMonat3=33", "LetztesJahrGesamt=33" });

            Restart();
            // Trigger carries no reading and only makes the node load and publish what is stored.
            var outputs = Send("Trigger", "true");
            Assert.Equal("12.5", outputs["DiesesJahr" + Monate[_heute.Month - 1]]);
            Assert.Equal("33", outputs["LetztesJahrMaerz"]);
            Assert.Equal("33", outputs["LetztesJahrGesamt"]);

            Readings("1020");
            // The baseline of 1000 survives the restart, so 1020 gives 20.
            Assert.Equal(20, Output("VerbrauchHeute"));

            // A failed read stops Execute before anything is overwritten, and the next one loads.
            Restart();
            _kontext.Lesefehler = true;
            Assert.Throws<CommunicationException>(() => Readings("1030"));
            _kontext.Lesefehler = false;
            outputs = Send("ZaehlerstandAktuell", "1030");
            Assert.Equal("33", outputs["LetztesJahrMaerz"]);
            Assert.Equal(30, Output("VerbrauchHeute"));
        }

        [Fact]
        public void OlderStoreLayoutIsMigrated()
        {
            // Week 2 when today is in ISO week 1, otherwise week 1, so it always differs from
            // today's week.
            int andereWoche = ISOWeek.GetWeekOfYear(_heute) == 1 ? 2 : 1;
            // Saved an hour after today's midnight, without the date and week keys, with the year
            // start at 500 and 200 in KumulierterVerbrauch.
            Start(State(_heute.AddHours(1), 850, 800, 700, 500, 880)
                .Where(l => !l.StartsWith("LetztesDatum=") && !l.StartsWith("LetzteWocheKey="))
                .Concat(new[] { $"LetzteWoche={andereWoche}", "KumulierterVerbrauch=200" }).ToArray());
            // Today is 900-850=50, last week closes as 880-800=80, and the year is
            // 900-(500-200)=600.
            Readings("900");

            // The day key is rebuilt from the stored date, so no day change.
            Assert.Equal(50, Output("VerbrauchHeute"));
            // Another stored week number closes the week at the last reading.
            Assert.Equal(80, Output("VerbrauchLetzteWoche"));
            // The cumulative value is folded into the year start once.
            Assert.Equal(600, Output("VerbrauchDiesesJahr"));
            Assert.Equal("0", Stored("KumulierterVerbrauch"));
        }

        [Fact]
        public void TrialRunsTwelveHoursThenAKeyIsNeeded()
        {
            Start();
            var outputs = Send("ZaehlerstandAktuell", "1000");
            Assert.Equal("True", outputs["LizenzGueltig"]);
            Assert.Equal(Testzeitraum, outputs["LizenzStatus"]);

            // A trial start 13 hours ago lies past the 12 hour trial.
            Start($"ErsterStart={DateTime.Now.AddHours(-13):o}");
            outputs = Send("ZaehlerstandAktuell", "1000");
            Assert.Equal("False", outputs["LizenzGueltig"]);
            Assert.Equal("Testzeitraum abgelaufen – Lizenzschlüssel erforderlich", outputs["LizenzStatus"]);
            // With the trial expired the reading is not processed, so no consumption output is
            // sent and nothing is saved.
            Assert.False(outputs.ContainsKey("VerbrauchHeute"));
            Assert.Null(Stored("LetztesJahr"));

            // Input that is not Base64 and a well-formed 256 byte Base64 key must both be reported
            // invalid.
            foreach (var key in new[] { "kein Base64!", Convert.ToBase64String(new byte[256]) })
            {
                outputs = Send("LizenzKey", key);
                Assert.Equal("False", outputs["LizenzGueltig"]);
                Assert.Equal("Ungültige Lizenz", outputs["LizenzStatus"]);
            }
        }

        [Fact]
        public void CreationShowsTheMacAndSetsTheTrialStatusFiveSecondsLater()
        {
            Start();
            // Six colon-separated pairs of uppercase hex digits, or UNBEKANNT.
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$|^UNBEKANNT$", _node.MacAdresse.Value);
            Assert.Equal("Warte auf Lizenzschlüssel...", _node.LizenzStatus.Value);

            var uhr = Stopwatch.StartNew();
            // Polls every 100 ms for up to 20 seconds until the trial status appears.
            while (_node.LizenzStatus.Value != Testzeitraum && uhr.Elapsed < TimeSpan.FromSeconds(20))
                Thread.Sleep(100);
            Assert.Equal(Testzeitraum, _node.LizenzStatus.Value);
            // At least 4 seconds must pass before the status changes, so a status set right away
            // fails the test.
            Assert.InRange(uhr.Elapsed, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(20));
        }
    }
}
