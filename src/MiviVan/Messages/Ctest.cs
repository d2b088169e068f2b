/*
 * A class whose one method returns the fixed string "Test".
 */
namespace MiviVan.Messages
{
    public class CTest
    {
        public string strTest()
        {
            return "Test";
        }
    }
}
