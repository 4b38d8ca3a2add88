/*
 * Pairs a PFX file path with a certificate thumbprint, serialized under the names Path and
 * CertificateThumbprint. Its setters only store values and do not save, so a change is persisted
 * by assigning a new array to ClientSettings.PfxFiles.
 */
namespace Configuration
{
    using System.Runtime.Serialization;
    
    [DataContract]
    internal class PfxFile
    {
        
        private string path;
        
        private string certificateThumbprint;
        
        [DataMember(Name="Path")]
        public string Path
        {
            get
            {
                return this.path;
            }
            set
            {
                this.path = value;
            }
        }
        
        [DataMember(Name="CertificateThumbprint")]
        public string CertificateThumbprint
        {
            get
            {
                return this.certificateThumbprint;
            }
            set
            {
                this.certificateThumbprint = value;
            }
        }
        
        public PfxFile()
        {
        }
    }
}
