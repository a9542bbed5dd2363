using System;
using System.Data;
using QeDataNet;

// Reaches a database as the web application does: Initialize with a SQL-login string,
// two rows in through Insert_record, then read back.
class Program
{
    static void Main(string[] args)
    {
        SqlSelect sql = new SqlSelect();
        sql.Initialize(args[0], "example");
        int first = sql.Insert_Record("insert into patient (last_name, ss_no) values ('Lane', '123-45-6789')");
        int second = sql.Insert_Record("insert into patient (last_name, ss_no) values ('Moss', '987-65-4321')");
        Console.WriteLine("inserted links " + first + " and " + second);
        foreach (DataRow row in sql.SimpleSelect("select link, last_name, ss_no from patient order by link").Rows)
            Console.WriteLine(row["link"] + "  " + row["last_name"] + "  " + row["ss_no"]);
    }
}
