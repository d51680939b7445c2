/*
 * Registers the commands this query service answers when it initializes: ping, version, and six
 * data commands, each keyed by a code string and bound to a static Handler with its own request
 * parameter type.
 */
using System.Dynamic;
using System.Data.SQLite;

using Celestial.Common;
using ajaxLib;
using ajaxLib.QueryService;

using Celestial.Security;
using Celestial.DB.DataLib;


namespace digitalSignage
{
    public class query : queryBase
    {
        public override void OnInit()
        {
            CommandHandler.AddMap(new CmdPing());
            CommandHandler.AddMap(new CmdVersion());

            // Each data command follows one pattern: a generic command typed by a CQueryParam
            // class, a code string, and the static Handler that receives an object of that type.
            CmdWithDataClassBase<EventObject.CQueryParam> cmdEventObject = new CmdWithDataClassBase<EventObject.CQueryParam>();
            cmdEventObject.code = "event";
            cmdEventObject.HandleRequest = EventObject.Handler;
            CommandHandler.AddMap(cmdEventObject);

            CmdWithDataClassBase<DisplayObject.CQueryParam> cmdDisplayObject = new CmdWithDataClassBase<DisplayObject.CQueryParam>();
            cmdDisplayObject.code = "display";
            cmdDisplayObject.HandleRequest = DisplayObject.Handler;
            CommandHandler.AddMap(cmdDisplayObject);


            CmdWithDataClassBase<UserObject.CQueryParam> cmdUserObject = new CmdWithDataClassBase<UserObject.CQueryParam>();
            cmdUserObject.code = "user";
            cmdUserObject.HandleRequest = UserObject.Handler;
            CommandHandler.AddMap(cmdUserObject);

            CmdWithDataClassBase<MailObject.CQueryParam> cmdMailObject = new CmdWithDataClassBase<MailObject.CQueryParam>();
            cmdMailObject.code = "smtp";
            cmdMailObject.HandleRequest = MailObject.Handler;
            CommandHandler.AddMap(cmdMailObject);

            // The file and smtp Handlers cast their object argument with as, which gives null for
            // any other type, so the generic argument must match the Handler's own CQueryParam.
            CmdWithDataClassBase<FileObject.CQueryParam> cmdFileObject = new CmdWithDataClassBase<FileObject.CQueryParam>();
            cmdFileObject.code = "file";
            cmdFileObject.HandleRequest = FileObject.Handler;
            CommandHandler.AddMap(cmdFileObject);

            CmdWithDataClassBase<DeviceObjects.CQueryParam> cmdDeviceObject = new CmdWithDataClassBase<DeviceObjects.CQueryParam>();
            cmdDeviceObject.code = "device";
            cmdDeviceObject.HandleRequest = DeviceObjects.Handler;
            CommandHandler.AddMap(cmdDeviceObject);
        }
    }
}
