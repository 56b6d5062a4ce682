/*
 * Starts the combined compound report by calling ReportAllInOne.Do with "Compound".
 */
namespace Review {
    public class ReportCompoundsAllInOne: Report {
        public static void Do() {
            ReportAllInOne.Do("Compound");
        }
    }
}
