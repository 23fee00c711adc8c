/*
 * Plain text fields describing a record's context: channel name, header date and time kept as
 * strings, project, welder and procedure names and codes, method, job and weld codes, gas,
 * consumables, direction, position and pass. There are no serialization attributes and no logic,
 * so each value is whatever the caller assigns.
 */
namespace Obtarel.Weld.Entities
{
  public class RecordListExtendedInfo
  {
    public string ChannelName
    {
      get;
      set;
    }

    public string HeaderDate
    {
      get;
      set;
    }

    public string HeaderTime
    {
      get;
      set;
    }

    public string ProjectName
    {
      get;
      set;
    }

    public string ProjectCode
    {
      get;
      set;
    }

    public string WelderName
    {
      get;
      set;
    }

    public string WelderCode
    {
      get;
      set;
    }

    public string ProcedureName
    {
      get;
      set;
    }

    public string ProcedureCode
    {
      get;
      set;
    }

    public string Method
    {
      get;
      set;
    }

    public string JobCode
    {
      get;
      set;
    }

    public string WeldCode
    {
      get;
      set;
    }

    public string Gas
    {
      get;
      set;
    }

    public string Consumables
    {
      get;
      set;
    }

    public string Direction
    {
      get;
      set;
    }

    public string Position
    {
      get;
      set;
    }

    public string Pass
    {
      get;
      set;
    }
  }
}
