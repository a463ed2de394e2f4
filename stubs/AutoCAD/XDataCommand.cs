// Stand-in for AutoCAD: the XDATA command of the command line (as the Express Tools command):
// it attaches one application's extended data to an object, registering the application.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace AcadHost
{
    public sealed partial class CommandLine
    {
        private ObjectId SelectOne(string input) =>
            input.Equals("L", StringComparison.OrdinalIgnoreCase) ? LastEntity() : ByHandle(input);

        /// <summary>
        /// XDATA: an object, an application name, then values until Exit or Enter: STring (1000)
        /// or Handle (1005). The values replace that application's data; none removes it.
        /// </summary>
        private void AttachXData()
        {
            ObjectId id;
            while ((id = SelectOne(Ask("\nSelect object: "))).IsNull) Write("\nNothing selected.");
            string app = Ask("\nEnter application name: ");
            if (app.Length == 0) return;
            var values = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataRegAppName, app) };
            while (true)
            {
                string option = Ask("\n[Handle/STring/Exit] <Exit>: ").ToUpperInvariant();
                if (option.Length == 0 || option == "E" || option == "EXIT") break;
                if (option == "ST" || option == "STRING")
                {
                    // The text is taken as typed, spaces included.
                    string text = ReadPromptInput("\nEnter ASCII string data: ") ?? throw new CancelException();
                    values.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, text));
                }
                else if (option == "H" || option == "HANDLE")
                {
                    string handle = Ask("\nEnter handle: ");
                    if (ByHandle(handle).IsNull)
                    {
                        Write("\nInvalid handle.");
                        continue;
                    }
                    values.Add(new TypedValue(1005, handle.ToUpperInvariant()));
                }
            }
            using (Transaction transaction = Database.TransactionManager.StartTransaction())
            {
                var table = (RegAppTable)transaction.GetObject(Database.RegAppTableId, OpenMode.ForWrite);
                if (!table.Has(app)) table.Add(new RegAppTableRecord { Name = app });
                transaction.GetObject(id, OpenMode.ForWrite).XData = new ResultBuffer(values.ToArray());
                transaction.Commit();
            }
        }
    }
}
