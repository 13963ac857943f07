// Stand-in for SQL Server, the host of SelleRex: binds dbo.<Name> through sql/install.sql's EXTERNAL NAME,
// as the server does, and calls the aggregate or the function or procedure with the values given.
// Start: dotnet run --project stubs/SqlServer -- dbo.<Name> <value>...
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

namespace SqlServer
{
    public static class Program
    {
        static readonly Dictionary<Type, string> SqlTypes = new Dictionary<Type, string>
        {
            { typeof(int), "int" }, { typeof(SqlInt32), "int" }, { typeof(long), "bigint" }, { typeof(SqlInt64), "bigint" },
            { typeof(string), "nvarchar" }, { typeof(SqlString), "nvarchar" }, { typeof(bool), "bit" }, { typeof(byte[]), "varbinary" }
        };

        public static int Main(string[] Args)
        {
            try
            {
                string Result = Run(Args[0], Args.Skip(1).ToArray());
                if (Result != null)
                {
                    Console.WriteLine(Result);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().FullName + ": " + e.Message);
                return 1;
            }
        }

        // Calls dbo.<Name> with the values; gives what the server shows, or null for a procedure.
        public static string Run(string Name, params string[] Values)
        {
            string Sql = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install.sql"));
            MatchCollection Found = Regex.Matches(Sql, @"CREATE\s+(AGGREGATE|FUNCTION|PROCEDURE)\s+" + Regex.Escape(Name)
                + @"\b(.*?)(?:\bRETURNS\s+(\w+).*?)?EXTERNAL\s+NAME\s+(\w+)\.(\w+)(?:\.(\w+))?", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (Found.Count != 1)
            {
                throw new InvalidOperationException("Cannot find the object \"" + Name + "\" in install.sql, or it is there more than once.");
            }
            GroupCollection Bind = Found[0].Groups;
            Type Class = Bind[4].Value == Regex.Match(Sql, @"CREATE\s+ASSEMBLY\s+(\w+)").Groups[1].Value ? typeof(Program).Assembly.GetType(Bind[5].Value) : null;
            if (Class == null)
            {
                throw new TypeLoadException("Could not find type \"" + Bind[5].Value + "\" in assembly \"" + Bind[4].Value + "\".");
            }
            if (Bind[1].Value.ToUpperInvariant() == "AGGREGATE")
            {
                MethodInfo Accumulate = Class.GetMethod("Accumulate");
                CheckSignature(Name, Bind, Accumulate, Class.GetMethod("Terminate"));
                object First = Activator.CreateInstance(Class);
                object Second = Activator.CreateInstance(Class);
                Call(Class.GetMethod("Init"), First);
                Call(Class.GetMethod("Init"), Second);
                for (int i = 0; i < Values.Length; i++)
                {
                    // Unlike SQL Server, which calls Merge only when a plan splits a group, this
                    // stub always does. The first Values.Length / 2 values go to First and the
                    // rest to Second, which is moved through Write and Read into a new instance
                    // and merged into First; with three values, one goes to First and two to
                    // Second.
                    Call(Accumulate, i < Values.Length / 2 ? First : Second, ToClr(Values[i], Accumulate.GetParameters()[0].ParameterType));
                }
                MemoryStream Moved = new MemoryStream();
                ((IBinarySerialize)Second).Write(new BinaryWriter(Moved));
                Moved.Position = 0;
                object Part = Activator.CreateInstance(Class);
                ((IBinarySerialize)Part).Read(new BinaryReader(Moved));
                Call(Class.GetMethod("Merge"), First, Part);
                return Show(Call(Class.GetMethod("Terminate"), First));
            }
            MethodInfo Method = Class.GetMethod(Bind[6].Value, BindingFlags.Public | BindingFlags.Static);
            if (Method == null)
            {
                throw new MissingMethodException(Class.Name, Bind[6].Value);
            }
            CheckSignature(Name, Bind, Method, Method);
            ParameterInfo[] Parameters = Method.GetParameters();
            object Result = Call(Method, null, Values.Select((Value, i) => ToClr(Value, Parameters[i].ParameterType)).ToArray());
            return Method.ReturnType == typeof(void) ? null : Show(Result);
        }

        // As CREATE does: the T-SQL parameter and return types must be those of the CLR method.
        static void CheckSignature(string Name, GroupCollection Bind, MethodInfo Parameters, MethodInfo Result)
        {
            IEnumerable<string> Declared = Regex.Matches(Bind[2].Value, @"@\w+\s+(\w+)").Cast<Match>().Select(m => m.Groups[1].Value.ToLowerInvariant());
            IEnumerable<string> Clr = Parameters.GetParameters().Select(p => SqlTypes[p.ParameterType]);
            if (!Declared.SequenceEqual(Clr) || (Bind[3].Success && Bind[3].Value.ToLowerInvariant() != SqlTypes[Result.ReturnType]))
            {
                throw new InvalidOperationException("CREATE for \"" + Name + "\" failed because T-SQL and CLR types do not match.");
            }
        }

        static object Call(MethodInfo Method, object Target, params object[] Arguments)
        {
            try
            {
                return Method.Invoke(Target, Arguments);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        static object ToClr(string Value, Type Target)
        {
            // The bare word NULL always means SQL NULL here, so the text 'NULL' cannot be passed
            // as a value, which SQL Server allows.
            if (Value == "NULL")
            {
                FieldInfo Null = Target.GetField("Null");
                return Null == null ? null : Null.GetValue(null);
            }
            if (Target == typeof(byte[]))
            {
                string Hex = Value.Substring(2);
                return Enumerable.Range(0, Hex.Length / 2).Select(i => Convert.ToByte(Hex.Substring(i * 2, 2), 16)).ToArray();
            }
            if (Target == typeof(bool))
            {
                return Value == "1";
            }
            if (Target == typeof(SqlString))
            {
                return new SqlString(Value);
            }
            if (Target == typeof(SqlInt32))
            {
                return SqlInt32.Parse(Value);
            }
            if (Target == typeof(SqlInt64))
            {
                return SqlInt64.Parse(Value);
            }
            return Convert.ChangeType(Value, Target, CultureInfo.InvariantCulture);
        }

        static string Show(object Value)
        {
            if (Value == null || (Value is INullable && ((INullable)Value).IsNull))
            {
                return "NULL";
            }
            byte[] Bytes = Value as byte[];
            return Bytes != null ? "0x" + BitConverter.ToString(Bytes).Replace("-", "") : Value.ToString();
        }
    }
}
