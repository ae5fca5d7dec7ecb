#pragma warning disable 1591

namespace lernverlauf.android {

	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.2.120")]
    public partial class Resource {

		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}

        public partial class Id {
            public const int base_web_view = 2131296256;
            public const int img_splash = 2131296257;

            static Id() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Id() {
            }
        }

        public partial class Layout {
            public const int activity_main = 2131492864;
            public const int splashscreen = 2131492865;

            static Layout() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Layout() {
            }
        }

        public partial class Style {

            static Style() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Style() {
            }
        }

        public partial class Styleable
        {
            private Styleable()
            {
            }
        }

        public class Xml
        {
            public const int image_share_filepaths = 2131820544;
            public const int network_security_config = 2131820545;
            public const int standalone_badge = 2131820546;
            public const int standalone_badge_gravity_bottom_end = 2131820547;
            public const int standalone_badge_gravity_bottom_start = 2131820548;
            public const int standalone_badge_gravity_top_start = 2131820549;
            public const int standalone_badge_offset = 2131820550;
            public const int xamarin_essentials_fileprovider_file_paths = 2131820551;

            static Xml()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Xml()
            {
            }
        }
    }
}
#pragma warning restore 1591
