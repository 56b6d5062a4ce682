/*
 * Stores a DataSet as a single binary-serialized part inside a zip package and reads it back.
 * WriteAsZip creates or overwrites the package and a dataset.bin part, and WriteBinary fills that
 * part through BinaryFormatter. ReadFromZip opens the package read-only and passes the same part's
 * stream to ReadBinary, which deserializes it through DataSetBinder.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace System.Data
{
    public static class ZipDataSet
    {
        public static DataSet ReadFromZip(string filename)
        {

            using (Package package = Package.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Uri uriPart = PackUriHelper.CreatePartUri(new Uri(".\\" + Path.GetFileName("dataset.bin"), UriKind.Relative));
                // GetPart throws if the package has no part at this URI.
                return ReadBinary(package.GetPart(uriPart).GetStream());
            }
        }

        public static DataSet ReadBinary(Stream stream)
        {
            BinaryFormatter bf = new BinaryFormatter();
            // The binder checks every type named in the stream before it is loaded.
            bf.Binder = new DataSetBinder();
            return (DataSet)bf.Deserialize(stream);
        }

        public static void WriteAsZip(this DataSet dataset, string filename)
        {
            using (Package package = Package.Open(filename, FileMode.Create))
            {

                string entryName = ".\\" + Path.GetFileName("dataset.bin");
                Uri uriPart = PackUriHelper.CreatePartUri(new Uri("/" + entryName, UriKind.Relative));
                PackagePart packagePart = package.CreatePart(uriPart, System.Net.Mime.MediaTypeNames.Application.Octet, CompressionOption.Fast);
                if (packagePart != null)
                {
                    dataset.WriteBinary(packagePart.GetStream());
                }
            }
        }

        public static void WriteBinary(this DataSet dataset, Stream stream)
        {
            // This sets RemotingFormat on the caller's DataSet, and the change stays after the
            // call returns.
            dataset.RemotingFormat = SerializationFormat.Binary;
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(stream, dataset);
        }

        private sealed class DataSetBinder : SerializationBinder
        {
            private static readonly string[] AllowedAssemblies = { "mscorlib", "System", "System.Data", "System.Xml" };

            private static readonly string[] DeniedTypes =
            {
                "System.DelegateSerializationHolder",
                "System.Security.Principal.WindowsIdentity",
                "System.Security.Principal.WindowsPrincipal",
                "System.Security.Claims.ClaimsIdentity",
                "System.Security.Claims.ClaimsPrincipal"
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                string shortName = new AssemblyName(assemblyName).Name;
                if (Array.IndexOf(AllowedAssemblies, shortName) < 0)
                    throw new SerializationException("Type not allowed: " + typeName);

                // The throwOnError argument is true, so a name that cannot be resolved ends
                // deserialization with an exception rather than a null type.
                Type type = Type.GetType(typeName + ", " + assemblyName, true);
                if (typeof(Delegate).IsAssignableFrom(type) || Array.IndexOf(DeniedTypes, type.FullName) >= 0)
                    throw new SerializationException("Type not allowed: " + typeName);

                return type;
            }
        }
    }
}
