/*
 * Declares the drive roles, valued 0 for None up to 3 for Manager.
 */
using TalneNia.Core;
using Microsoft.Data.Sqlite;

namespace TalneNia.Host.Drive;

public enum DriveRole { None, Viewer, Editor, Manager }
