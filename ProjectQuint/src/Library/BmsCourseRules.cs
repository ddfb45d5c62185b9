/*
 * Turns a course's list of constraint strings into one immutable set of rules: a grade rule, a
 * gauge rule, a long-note rule and three no_* flags. Analyze normalizes each string and keeps the
 * first value seen in each of the grade, gauge and long-note groups. It records a reason for each
 * constraint that is recognized but not honored, and for each one it does not recognize. Callers
 * then read IsConstraintSupported, UnsupportedReason or Summary, and pass the chart's key count to
 * ResolveGaugeProfile to pick the gauge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Gauge;

namespace ProjectQuint.Library
{
    /// <summary>
    /// The constructor is private, so instances come only from Analyze, and nothing changes after
    /// construction.
    /// </summary>
    public sealed class BmsCourseRules
    {
        /// <summary>
        /// Messages with duplicates removed, one per distinct unsupported constraint; an empty
        /// array means every constraint is honored.
        /// </summary>
        private readonly string[] _unsupportedReasons;

        private BmsCourseRules(
            BmsCourseGradeRule gradeRule,
            BmsCourseGaugeRule gaugeRule,
            BmsCourseLongNoteRule longNoteRule,
            bool noSpeed,
            bool noGood,
            bool noGreat,
            string[] unsupportedReasons)
        {
            GradeRule = gradeRule;
            GaugeRule = gaugeRule;
            LongNoteRule = longNoteRule;
            NoSpeed = noSpeed;
            NoGood = noGood;
            NoGreat = noGreat;
            // Null becomes an empty array, so the properties below need no null checks.
            _unsupportedReasons = unsupportedReasons ?? Array.Empty<string>();
        }

        public BmsCourseGradeRule GradeRule { get; }

        public BmsCourseGaugeRule GaugeRule { get; }

        public BmsCourseLongNoteRule LongNoteRule { get; }

        public bool NoSpeed { get; }

        public bool NoGood { get; }

        public bool NoGreat { get; }

        /// <summary>
        /// RandomAllowed also permits mirror; its random part is not honored, as the Summary label
        /// shows.
        /// </summary>
        public bool AllowsMirror =>
            GradeRule == BmsCourseGradeRule.MirrorAllowed ||
            GradeRule == BmsCourseGradeRule.RandomAllowed;

        public bool IsConstraintSupported => _unsupportedReasons.Length == 0;

        /// <summary>
        /// Gives an empty string when nothing is unsupported; several reasons are joined with the
        /// same separator Summary uses.
        /// </summary>
        public string UnsupportedReason => string.Join("  //  ", _unsupportedReasons);

        /// <summary>
        /// Labels appear in the order gauge, long note, grade: gauge_7k with ln and grade gives
        /// "7KEY GAUGE  //  LN  //  NORMAL ONLY". Unspecified rules show as AUTO GAUGE, NATIVE LN
        /// and PROJECTQUINT COURSE.
        /// </summary>
        public string Summary
        {
            get
            {
                var grade = GradeRule switch
                {
                    BmsCourseGradeRule.NormalOnly => "NORMAL ONLY",
                    BmsCourseGradeRule.MirrorAllowed => "NORMAL / MIRROR",
                    BmsCourseGradeRule.RandomAllowed => "NORMAL / MIRROR (RANDOM DISABLED)",
                    _ => "PROJECTQUINT COURSE",
                };
                var gauge = GaugeRule switch
                {
                    BmsCourseGaugeRule.Lr2 => "LR2 GAUGE",
                    BmsCourseGaugeRule.FiveKeys => "5KEY GAUGE",
                    BmsCourseGaugeRule.SevenKeys => "7KEY GAUGE",
                    BmsCourseGaugeRule.NineKeys => "9KEY GAUGE",
                    BmsCourseGaugeRule.TwentyFourKeys => "24KEY GAUGE",
                    _ => "AUTO GAUGE",
                };
                var longNote = LongNoteRule switch
                {
                    BmsCourseLongNoteRule.Ln => "LN",
                    BmsCourseLongNoteRule.Cn => "CN",
                    BmsCourseLongNoteRule.Hcn => "HCN",
                    _ => "NATIVE LN",
                };
                return $"{gauge}  //  {longNote}  //  {grade}";
            }
        }

        /// <summary>
        /// Explicit LR2, 5-key and 7-key rules map directly. Automatic, and also the unsupported
        /// 9-key and 24-key rules, fall back to the 5-key profile when keyCount is 5 and to the
        /// 7-key profile for any other count.
        /// </summary>
        public CourseGaugeProfile ResolveGaugeProfile(int keyCount)
        {
            return GaugeRule switch
            {
                BmsCourseGaugeRule.Lr2 => CourseGaugeProfile.Lr2,
                BmsCourseGaugeRule.FiveKeys => CourseGaugeProfile.FiveKey,
                BmsCourseGaugeRule.SevenKeys => CourseGaugeProfile.SevenKey,
                _ => keyCount == 5
                    ? CourseGaugeProfile.FiveKey
                    : CourseGaugeProfile.SevenKey,
            };
        }

        /// <summary>
        /// A null list counts as empty and yields Unspecified grade, Automatic gauge, Unspecified
        /// long notes, no flags and no reasons.
        /// </summary>
        public static BmsCourseRules Analyze(IEnumerable<string> rawConstraints)
        {
            var grade = BmsCourseGradeRule.Unspecified;
            var gauge = BmsCourseGaugeRule.Automatic;
            var longNote = BmsCourseLongNoteRule.Unspecified;
            var gradeSpecified = false;
            var gaugeSpecified = false;
            var longNoteSpecified = false;
            var noSpeed = false;
            var noGood = false;
            var noGreat = false;
            var unsupportedReasons = new List<string>();

            foreach (var rawConstraint in rawConstraints ?? Array.Empty<string>())
            {
                // Null entries become empty strings and are skipped. Matching ignores surrounding
                // spaces and case, so " GRADE_Mirror " selects MirrorAllowed.
                var normalized = (rawConstraint ?? string.Empty)
                    .Trim()
                    .ToLowerInvariant();
                if (normalized.Length == 0)
                    continue;

                switch (normalized)
                {
                    // Within the grade, gauge and long-note groups only the first match counts:
                    // grade_mirror followed by grade keeps MirrorAllowed, and the later entry is
                    // ignored silently.
                    case "grade":
                        if (!gradeSpecified)
                        {
                            grade = BmsCourseGradeRule.NormalOnly;
                            gradeSpecified = true;
                        }
                        break;
                    case "grade_mirror":
                        if (!gradeSpecified)
                        {
                            grade = BmsCourseGradeRule.MirrorAllowed;
                            gradeSpecified = true;
                        }
                        break;
                    case "grade_random":
                        if (!gradeSpecified)
                        {
                            grade = BmsCourseGradeRule.RandomAllowed;
                            gradeSpecified = true;
                        }
                        break;
                    case "gauge_lr2":
                        if (!gaugeSpecified)
                        {
                            gauge = BmsCourseGaugeRule.Lr2;
                            gaugeSpecified = true;
                        }
                        break;
                    case "gauge_5k":
                        if (!gaugeSpecified)
                        {
                            gauge = BmsCourseGaugeRule.FiveKeys;
                            gaugeSpecified = true;
                        }
                        break;
                    case "gauge_7k":
                        if (!gaugeSpecified)
                        {
                            gauge = BmsCourseGaugeRule.SevenKeys;
                            gaugeSpecified = true;
                        }
                        break;
                    // The reason is added only when this entry wins its group, so gauge_lr2
                    // followed by gauge_9k reports nothing unsupported.
                    case "gauge_9k":
                        if (!gaugeSpecified)
                        {
                            gauge = BmsCourseGaugeRule.NineKeys;
                            gaugeSpecified = true;
                            unsupportedReasons.Add("9KEY COURSE GAUGE IS NOT SUPPORTED");
                        }
                        break;
                    case "gauge_24k":
                        if (!gaugeSpecified)
                        {
                            gauge = BmsCourseGaugeRule.TwentyFourKeys;
                            gaugeSpecified = true;
                            unsupportedReasons.Add("24KEY COURSE GAUGE IS NOT SUPPORTED");
                        }
                        break;
                    case "ln":
                        if (!longNoteSpecified)
                        {
                            longNote = BmsCourseLongNoteRule.Ln;
                            longNoteSpecified = true;
                        }
                        break;
                    case "cn":
                        if (!longNoteSpecified)
                        {
                            longNote = BmsCourseLongNoteRule.Cn;
                            longNoteSpecified = true;
                            unsupportedReasons.Add(
                                "CN COURSE SEMANTICS ARE NOT SUPPORTED");
                        }
                        break;
                    case "hcn":
                        if (!longNoteSpecified)
                        {
                            longNote = BmsCourseLongNoteRule.Hcn;
                            longNoteSpecified = true;
                            unsupportedReasons.Add(
                                "HCN COURSE SEMANTICS ARE NOT SUPPORTED");
                        }
                        break;
                    // Each occurrence sets the flag and adds a reason. Repeats produce duplicate
                    // reasons, which the ordinal Distinct at the end removes.
                    case "no_speed":
                        noSpeed = true;
                        unsupportedReasons.Add(
                            "NO_SPEED COURSE SEMANTICS ARE NOT SUPPORTED");
                        break;
                    case "no_good":
                        noGood = true;
                        unsupportedReasons.Add(
                            "NO_GOOD COURSE SEMANTICS ARE NOT SUPPORTED");
                        break;
                    case "no_great":
                        noGreat = true;
                        unsupportedReasons.Add(
                            "NO_GREAT COURSE SEMANTICS ARE NOT SUPPORTED");
                        break;
                    // The text is reported in uppercase, so "foo" gives "UNKNOWN COURSE
                    // CONSTRAINT: FOO".
                    default:
                        unsupportedReasons.Add(
                            "UNKNOWN COURSE CONSTRAINT: " +
                            normalized.ToUpperInvariant());
                        break;
                }
            }

            return new BmsCourseRules(
                grade,
                gauge,
                longNote,
                noSpeed,
                noGood,
                noGreat,
                unsupportedReasons.Distinct(StringComparer.Ordinal).ToArray());
        }
    }
}
