using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AWSIoTAccountConfiguration.Example
{
    /// <summary>
    /// AWSIoTConfig の全ジョブを順に実行する例
    /// 引数: エンドポイントURI、CAのダウンロードURI、thing名（一つ以上）
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// iot:Connect だけを許可する最小のポリシー
        /// </summary>
        private const string PolicyDocument = "{\"Version\":\"2012-10-17\",\"Statement\":[{\"Effect\":\"Allow\",\"Action\":\"iot:Connect\",\"Resource\":\"*\"}]}";

        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: example <endpoint URI> <CA download URI> <thing name>...");
                return 1;
            }

            var endpoint = new Uri(args[0]);
            var thingNames = args.Skip(2).ToList();
            AWSIoTConfig config;
            try
            {
                // エンドポイント自身をプロキシに渡すと直接接続になる
                config = new AWSIoTConfig(
                    Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID"),
                    Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY"),
                    endpoint, endpoint, TimeSpan.FromSeconds(30));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"connect: {e.Message}");
                return 1;
            }

            using (config)
            {
                foreach (var thingName in thingNames)
                {
                    var dir = Path.Combine("certs", thingName);
                    Run($"createThing {thingName}", () => config.createThing(thingName,
                        Path.Combine(dir, "ca.pem"), Path.Combine(dir, "cert.pem"), Path.Combine(dir, "private.key"), Path.Combine(dir, "public.key"),
                        args[1], PolicyDocument));
                }
                PrintLists(config);

                foreach (var thingName in thingNames)
                {
                    Run($"removeThing {thingName}", () => config.removeThing(thingName));
                }
                Run("AWSIoTCertGC", config.AWSIoTCertGC);
                Run("AWSIoTPolicyGC", config.AWSIoTPolicyGC);
                PrintLists(config);
            }
            return 0;
        }

        /// <summary>
        /// ジョブを実行し、例外はメッセージだけ表示して続ける
        /// </summary>
        private static void Run(string job, Action action)
        {
            try
            {
                action();
                Console.WriteLine($"{job}: OK");
            }
            catch (Exception e)
            {
                Console.WriteLine($"{job}: {e.Message}");
            }
        }

        /// <summary>
        /// things、ポリシー、証明書の一覧を表示
        /// </summary>
        private static void PrintLists(AWSIoTConfig config)
        {
            Print("things", config.getThingList());
            Print("policies", config.getPolicyList());
            Print("certificates", config.getCertList());
        }

        private static void Print(string title, List<string> items)
        {
            Console.WriteLine($"{title}: {items.Count}");
            foreach (var item in items)
            {
                Console.WriteLine($"  {item}");
            }
        }
    }
}
