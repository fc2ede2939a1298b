// Stand-in for S1API's money calls: balances read from and changed on the game's money manager.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;

namespace S1API.Money
{
    public static class Money
    {
        static MoneyManager M => NetworkSingleton<MoneyManager>.Instance;
        public static float GetOnlineBalance() => M.onlineBalance;
        public static float GetCashBalance() => M.cashBalance;
        public static void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote) => M.onlineBalance += unitAmount * quantity;
        public static void ChangeCashBalance(float change, bool visualizeChange, bool playCashSound) => M.cashBalance += change;
    }
}
