namespace AWSIoTAccountConfiguration.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラス。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されるキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("AWSIoTAccountConfiguration.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型付けされたこのリソース クラスを使用して、すべての検索リソースの
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   HTTPステータスが想定外?でした。{0}
        /// に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string HttpStatusError {
            get {
                return ResourceManager.GetString("HttpStatusError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   AWSクラウドのホスト名が不正です、Proxy接続の場合は接続を許可しているエンドポイントであるか確認してください
        /// に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string InvalidEndpointUrlError {
            get {
                return ResourceManager.GetString("InvalidEndpointUrlError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   MyThing　と名前の付いたThingは既に存在しています
        /// に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string ThingAlreadyExistError {
            get {
                return ResourceManager.GetString("ThingAlreadyExistError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   YourThing　と名前の付いたThingは存在しません
        /// に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string ThingNotFoundError {
            get {
                return ResourceManager.GetString("ThingNotFoundError", resourceCulture);
            }
        }
    }
}
