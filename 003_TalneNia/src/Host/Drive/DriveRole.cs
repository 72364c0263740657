using TalneNia.Core;
using TalneNia.Host.Data;
using Microsoft.Data.Sqlite;

namespace TalneNia.Host.Drive;

public enum DriveRole { None, Viewer, Editor, Manager }
