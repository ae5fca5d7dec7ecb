/*
 * Offers the static CurrentData string to other apps through a content provider that is not
 * exported and only grants per-URI access. Query ignores the URI, projection, selection and sort
 * order and returns one row with the single column "data". Delete and Update return -1 and Insert
 * returns null, and none of them change anything.
 */
using Android.App;
using Android.Content;
using Android.Database;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.IO;
using Java.Lang;
using Java.Util;
using Java.Util.Concurrent.Atomic;
using lernverlauf.core.Backend.Data;
using Xamarin.Essentials;

namespace lernverlauf.android.Backend.Interface
{
    [ContentProvider(new string[] { AUTHORITYURL }, Exported = false, GrantUriPermissions = true)]
    class InterfaceContentProvider : ContentProvider
    {
        public const string AUTHORITYURL = "de.evvino.lernverlauf.android.InterfaceContentProvider";

        // Static and shared by every query; whatever value it holds when Query runs is the value
        // returned.
        public static string CurrentData { get; set; }

        public override int Delete(Android.Net.Uri uri, string selection, string[] selectionArgs)
        {
            return -1; // delete
        }

        public override string GetType(Android.Net.Uri uri)
        {
            // Same MIME type for every URI, since the URI is not examined.
            return "text/json";
        }

        public override Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values)
        {
            // insert or some shit
            return null;
        }

        public override bool OnCreate()
        {

            return true;
        }

        public override ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            MatrixCursor matrixCursor = new MatrixCursor(new string[] { "data" });
            // The cursor is built anew on each query, so a change to CurrentData shows in the next
            // query.
            matrixCursor.AddRow(new Java.Lang.Object[] { CurrentData });
            return matrixCursor;
        }

        public override int Update(Android.Net.Uri uri, ContentValues values, string selection, string[] selectionArgs)
        {
            return -1; //update
        }
    }
}
