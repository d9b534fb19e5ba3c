namespace EmailToCloudStorage
{
    class UserHelper
    {
        public static bool IsUserLogin(string userName)
        {
            return true;
        }

    }
}
