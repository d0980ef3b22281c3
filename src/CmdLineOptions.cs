/*
 * Plain settable holder for command-line choices: a standby flag, sync server, active database,
 * schema number, region identifier, and a nested enumeration naming the operations a caller can
 * request.
 */
namespace NorleVel
{
    public class CmdLineOptions
    {
        public bool IsStandbyMode { get; set; }

        public enum Operation
        {
            Logout,
            IsPasswordLogin,
            PerformLogin,
            SyncRegion,
            GetUserAccounts,
            EditUserAccount,
            DeleteUserAccount,
            RestoreUserAccount,
            ValidateSchema
        }

        public string SyncServer { get; set; }
        public string ActiveDatabase { get; set; }
        public int ActiveSchema { get; set; }

        public string RegionGuid { get; set; }
    }
}
