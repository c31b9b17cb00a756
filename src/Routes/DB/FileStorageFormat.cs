/*
 * File format used for route storage output: CSV or JSON.
 */
namespace TalroTix.Routes.DB;

public enum FileStorageFormat 
{ 
    CSV, 
    JSON 
}
