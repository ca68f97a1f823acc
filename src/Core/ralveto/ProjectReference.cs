/*
 * Identifies a project by a cloud bucket name, a local file path, or both, and builds paths under
 * the global working folder. The two equality tests differ: EqualsCloudOrLocal lets one shared
 * identifier decide, while Equals and GetHashCode require bucket and path to agree, with null and
 * empty treated alike.
 */
using System;
using System.IO;

namespace ralveto {
  /// <summary>
  /// Класс, соответствующий странице в списке последних открытых
  /// </summary>
  public class ProjectReference {
    /// <summary>
    /// A non-empty bucket name marks a cloud project. Only the constructors and DetachFromCloud set
    /// it.
    /// </summary>
    public String BucketName { get; private set; }
    public String LicenseName { get; private set; }
    /// <summary>
    /// Keeps the constructor's path after FilePath is reassigned.
    /// </summary>
    public String InitialFilePath { get; private set; }
    public String FilePath { get; set; }
    public String LocalStoragePath { get; set; }

    public String FolderName { get { return GetFolderName( FilePath ); } }
    /// <summary>
    /// Strips the directory and extension, so "work/abc.vimproj" gives "abc", the reverse of
    /// MakeFilePath("abc"). Null or empty input gives null.
    /// </summary>
    static public String GetFolderName( String filePath ) {
      if (String.IsNullOrEmpty( filePath )) return null;
      return Path.GetFileNameWithoutExtension( filePath );
    }
    static public String MakeFilePath( String folderName ) {
      if (String.IsNullOrEmpty( folderName )) {
        return null;
      } else {
        return Path.Combine( Utils.GlobalConfig.WorkingFolder, folderName + ".vimproj" );
      }
    }
    /// <summary>
    /// Same folder name as MakeFilePath but without the ".vimproj" extension, giving the project's
    /// directory beside its file.
    /// </summary>
    static public String MakeProjectDir( String folderName ) {
      if (String.IsNullOrEmpty( folderName )) {
        return null;
      } else {
        return Path.Combine( Utils.GlobalConfig.WorkingFolder, folderName );
      }
    }

    public override string ToString() {
      return String.Format( "Id='{0}' [{1}]", BucketName, FilePath );
    }

    public bool IsCloudProject() {
      return !String.IsNullOrEmpty( BucketName );
    }

    public bool IsLocalStorage { get { return !String.IsNullOrEmpty( LocalStoragePath ); } }

    /// <summary>
    /// When both sides have bucket names, only those are compared, case-insensitively, so ("A", p1)
    /// matches ("a", p2). Otherwise both file paths decide. If neither pair is complete, the result
    /// is false.
    /// </summary>
    public bool EqualsCloudOrLocal(ProjectReference other) {
      if (other == null) return false;
      if (object.ReferenceEquals( other, this)) return true;
      if (!String.IsNullOrEmpty( this.BucketName ) && !String.IsNullOrEmpty( other.BucketName )) return String.Equals(this.BucketName, other.BucketName, StringComparison.InvariantCultureIgnoreCase);
      if (!String.IsNullOrEmpty( this.FilePath ) && !String.IsNullOrEmpty( other.FilePath )) return String.Equals( this.FilePath, other.FilePath, StringComparison.InvariantCultureIgnoreCase );
      return false;
    }

    /// <summary>
    /// указывают ли эти ссылки на один и тот же проект
    /// </summary>
    public override bool Equals(object obj) {
      // An identifier is compared only when at least one side has it. So ("b", p) does not equal
      // ("b", null), but (null, p) equals ("", p).
      if (obj == this) return true;
      if (!(obj is ProjectReference)) return false;
      ProjectReference other = (ProjectReference)obj;

      bool bucketNameOk = true;
      if (!String.IsNullOrEmpty( this.BucketName ) || !String.IsNullOrEmpty( other.BucketName )) bucketNameOk = String.Equals(this.BucketName, other.BucketName, StringComparison.InvariantCultureIgnoreCase);
      if (!bucketNameOk) return false;

      bool filePathOk = true;
      if (!String.IsNullOrEmpty( this.FilePath ) || !String.IsNullOrEmpty( other.FilePath )) filePathOk = String.Equals(this.FilePath, other.FilePath, StringComparison.InvariantCultureIgnoreCase);
      return filePathOk;
    }

    /// <summary>
    /// Skips null and empty parts and uses the same case-insensitive comparer, so objects that
    /// Equals matches get equal hashes.
    /// </summary>
    public override int GetHashCode() {
      int hash = 0;
      if (!String.IsNullOrEmpty( this.BucketName )) hash += StringComparer.InvariantCultureIgnoreCase.GetHashCode( this.BucketName );
      if (!String.IsNullOrEmpty( this.FilePath )) hash += StringComparer.InvariantCultureIgnoreCase.GetHashCode( this.FilePath );
      return hash;
    }

    public ProjectReference( String bucket_name, String file_path, String localStoragePath = null ) {
      this.BucketName = bucket_name;
      this.InitialFilePath = file_path;
      this.FilePath = file_path;
      this.LocalStoragePath = localStoragePath;
    }
    /// <summary>
    /// BucketName is empty, so IsCloudProject is false. LocalStoragePath and LicenseName stay null.
    /// </summary>
    public ProjectReference( String file_path ) {
      this.BucketName = string.Empty;
      this.InitialFilePath = file_path;
      this.FilePath = file_path;
    }

    /// <summary>
    /// The only constructor that carries LicenseName. A null argument throws
    /// NullReferenceException.
    /// </summary>
    public ProjectReference(ProjectReference other) {
      BucketName = other.BucketName;
      LicenseName = other.LicenseName;
      InitialFilePath = other.InitialFilePath;
      FilePath = other.FilePath;
      LocalStoragePath = other.LocalStoragePath;
    }

    /// <summary>
    /// Changing BucketName or FilePath changes Equals and GetHashCode, so neither should change
    /// while the object is a key in a hashed collection.
    /// </summary>
    public void DetachFromCloud() {
      BucketName = null;
    }
  }
}
