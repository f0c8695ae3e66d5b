/*
 * Numbers each remote call of the fmvli module; proxies write and stubs read these numbers as
 * int32 values on the wire.
 */
namespace Ixvera.IFace.Fmvli
{
    public enum FunctionID
    {
        /// <summary>
        /// Values count up from 0 in declaration order, so inserting or reordering members changes
        /// the numbers both sides exchange.
        /// </summary>
        FMVL__CONNECT,
        FMVL__REMOVE_REF,
        FMVL_REGISTER_CLIENT,
        STATUSREPLY__REMOVE_REF,
        STATUSREPLY_REPORT_STATUS,
        INFOREPLY__REMOVE_REF,
        INFOREPLY_REPORT_INFO,
        SERVERSESSION__REMOVE_REF,
        SERVERSESSION_SET_FMVL_DATA_PATH,
        SERVERSESSION_FORMAT,
        SERVERSESSION_FORMAT_ALL,
        SERVERSESSION_BACKUP_DATA,
        SERVERSESSION_RESTORE_DATA,
        SERVERSESSION_DOWNLOAD_FIRMWARE,
        SERVERSESSION_GET_FILE,
        SERVERSESSION_REBOOT,
        SERVERSESSION_SHUTDOWN,
        SERVERSESSION_INFO,
        SERVERSESSION_READER_ON,
        SERVERSESSION_READER_OFF,
        SERVERSESSION_SET_IP_ADDRESS,
        SERVERSESSION_GET_VERSION
    }
}
