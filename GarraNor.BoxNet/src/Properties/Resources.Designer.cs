namespace GarraNor.Properties {
    /// <summary>
    ///   厳密に型指定されたリソース クラスなどが含まれています。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(global::StringTable.u(582014317), typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての資源検索に対する現在のスレッドの CurrentUICulture
        ///   プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string cannotUpdateReadOnly {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014262), resourceCulture);
            }
        }
        
        public static string failedToConnectServer {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014251), resourceCulture);
            }
        }
        
        public static string failedToCreateFolder {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014223), resourceCulture);
            }
        }
        
        public static string failedToMove {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014432), resourceCulture);
            }
        }
        
        public static string failedToRename {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014429), resourceCulture);
            }
        }
        
        public static string failedToShare {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014408), resourceCulture);
            }
        }
        
        public static string failedToUpdate {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014372), resourceCulture);
            }
        }
        
        public static string failedToUpdateDesktop {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014355), resourceCulture);
            }
        }
        
        public static string failedToUpload {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014071), resourceCulture);
            }
        }
        
        public static string fileNotOnBoxNet {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014050), resourceCulture);
            }
        }
        
        public static string sourceFileChanged {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014040), resourceCulture);
            }
        }
        
        public static string unableToDelete {
            get {
                return ResourceManager.GetString(global::StringTable.u(582014000), resourceCulture);
            }
        }
    }
}
