/*
 * Provides a static entry point taking a DataSet and a batch path string.
 */
using System.Data;
namespace ReviewDataset
{
    public class ReviewDataSetAddon
    {
        public static void Execute(DataSet ds, string batchpath)
        {
        }
    }
}
