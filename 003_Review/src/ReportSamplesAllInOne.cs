/*
 * Starts the combined sample report by calling ReportAllInOne.Do with "Sample".
 */
namespace Review {
    public class ReportSamplesAllInOne: Report {
        public static void Do() {
            ReportAllInOne.Do("Sample");
        }
    }
}
