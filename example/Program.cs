// Does the calling client's part: dotnet run --project example -- HOST PORT USER [SQL ...]
using System;
using KBpRptlcBD;

KBpRptlc server = new KBpRptlc();
server.Set_Appserver(args[0], args[1]);

if (server.ProgramLogin(new object[] { args[2] }, out object login, out string error) == 1)
{
    Console.WriteLine(error);
    return 1;
}

for (int i = 3; i < args.Length; i++)
{
    if (server.EjecutarSQL(new object[] { args[i] }, out object rows, out error) == 1)
        Console.WriteLine(error);
    else
        foreach (object[] row in (object[])rows)
            Console.WriteLine(string.Join("\t", row));
}

server.Dispose();
return 0;
