// Stand-in for the protected string table: it hands back a key made from the id alone (its digits),
// never the hidden text. The form's resources and the host's part name things by these keys.
namespace StringProtection
{
    public static class StringTable
    {
        public static string Get(int id)
        {
            return id.ToString();
        }
    }
}
