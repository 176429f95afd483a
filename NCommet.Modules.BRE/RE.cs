/*
 * Checks proposed changes to a typed item tree by running Windows Workflow rule sets loaded from
 * an XML file named in the application configuration. Each check builds an input object from one
 * of the REInput subclasses, executes the rule set named after the operation against it, and
 * returns the input's isValid flag, with its errors collection as the summary. The rule
 * definitions are deserialized on first use and kept for the life of the validator instance. The
 * GetValid methods run the same rule sets with doGet set and no candidate, then read the allowed
 * type names back from the input's tbl.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Workflow.Activities.Rules;
using System.Workflow.ComponentModel.Serialization;
using System.Xml;
using log4net;
using NCommet.Core;
using NCommet.Core.Agents;
using System.Web;

namespace NCommet.Modules.BRE
{
  #region Inner Classes
  #region REInput : base class
  /// <summary>
  /// Rule target shared by all checks: it starts valid with an empty error list and doGet off, so a
  /// false result or an error entry can only come from the executed rules.
  /// </summary>
  abstract class REInput
  {
    internal REInput(ILog log)
    {
      errors = new List<String>();
      isValid = true;
      doGet = false;
      this.log = log;
    }

    public Boolean isValid;
    public Boolean doGet;
    public ICollection<String> errors;
    public ILog log;

    /// <summary>
    /// True when any value stored under Key equals Value exactly; a null table or a missing key
    /// gives false. E.g. with "Page" and "Link" added under "Folder", Contains(tbl, "Folder",
    /// "Link") is true and Contains(tbl, "Folder", "link") is false.
    /// </summary>
    protected static Boolean Contains(NameValueCollection tbl, String Key, String Value)
    {
      String[] vals;
      if ( tbl != null && (vals = tbl.GetValues(Key)) != null )
        foreach ( String s in vals )
          if ( s == Value )
            return true;
      return false;
    }
  }
  #endregion

  #region RECanSetRootInput
  /// <summary>
  /// Root types have no parent to key on, so allowed types are kept as a plain list rather than a
  /// keyed table.
  /// </summary>
  class RECanSetRootInput : REInput
  {
    internal RECanSetRootInput(Item candidateRoot, ILog log) : base( log )
    {
      this.candidateRoot = candidateRoot;
      tbl = new List<String>();
    }

    public Item candidateRoot;
    public List<String> tbl;
  }
  #endregion

  #region RECanAttachInput
  class RECanAttachInput : REInput
  {
    internal RECanAttachInput(Item parent, Item candidateChild, ILog log) : base( log )
    {
      this.parent = parent;
      this.candidateChild = candidateChild;
      tbl = new NameValueCollection();
    }
    public Item parent;
    public Item candidateChild;
    public NameValueCollection tbl;

    /// <summary>
    /// Instance form of the lookup, so rule conditions can test the target's own table without
    /// passing it in.
    /// </summary>
    public Boolean Contains(String Key, String Value)
    {
      return REInput.Contains( tbl, Key, Value );
    }
  }
  #endregion

  #region RECanRemoveInput
  class RECanRemoveInput : REInput
  {
    internal RECanRemoveInput(Item parent, Item child, ILog log) : base( log )
    {
      this.parent = parent;
      this.child = child;
      tbl = new NameValueCollection();
    }
    public Item parent;
    public Item child;
    public NameValueCollection tbl;
    public Boolean Contains(String Key, String Value)
    {
      return REInput.Contains( tbl, Key, Value );
    }
  }
  #endregion

  #region RECanContainInput
  class RECanContainInput : REInput
  {
    internal RECanContainInput(Item container, ContentBase content, ILog log) : base( log )
    {
      this.container = container;
      this.content = content;
      tbl = new NameValueCollection();
    }

    public Item container;
    public ContentBase content;
    public NameValueCollection tbl;
    public Boolean Contains(String Key, String Value)
    {
      return REInput.Contains( tbl, Key, Value );
    }
  }
  #endregion
  #endregion

  #region TypeTreeValidatorImpl : Implements the ITypedTreeValidator interface
  public class TypeTreeValidatorImpl : ITypedTreeValidator
  {
    #region Private Members
    /// <summary>
    /// The section is read as name/value pairs: RuleFile names the XML file, RuleFilePathType
    /// chooses how that path is resolved, and the four Can keys name rule sets inside the file.
    /// </summary>
    private static readonly String _CONFIG_SECTION_KEY = "NCommet.Modules.BRE";
    private static readonly String _CONFIG_FILENAME_KEY = "RuleFile";
    private static readonly String _CONFIG_PATHTYPE_KEY = "RuleFilePathType";
    private static readonly String _CAN_SETROOT_KEY = "CanSetRoot";
    private static readonly String _CAN_ATTACH_KEY = "CanAttach";
    private static readonly String _CAN_REMOVE_KEY = "CanRemove";
    private static readonly String _CAN_CONTAIN_KEY = "CanContain";

    /// <summary>
    /// Fetched on each access; log4net returns the same logger for the same type, so no field is
    /// needed.
    /// </summary>
    ILog MyLog { get { return log4net.LogManager.GetLogger( typeof(TypeTreeValidatorImpl) ); } }
    
    NameValueCollection ConfigSection { get { return (NameValueCollection)ConfigurationManager.GetSection( _CONFIG_SECTION_KEY ); } }

    RuleDefinitions ruleDefinitions = null;

    RuleDefinitions DeserializeRuleSetXml(String FileName)
    {
      WorkflowMarkupSerializer sz = new WorkflowMarkupSerializer();
      RuleDefinitions def = null;
      String vFileName = FileName;
      // Only the exact value "Web" maps the path through the current HTTP request's server, which
      // needs HttpContext.Current; any other value uses the path as written.
      if ( ConfigSection[_CONFIG_PATHTYPE_KEY] == "Web" )
        vFileName = HttpContext.Current.Server.MapPath( FileName );
      using ( XmlTextReader reader = new XmlTextReader( vFileName ) )
      {
        // With no resolver, the reader does not fetch external resources such as DTDs or entities
        // referenced by the file.
        reader.XmlResolver = null;
        def = (RuleDefinitions)sz.Deserialize( reader );
        reader.Close();
      }
      return def;
    }

    #region RuleCache
    /// <summary>
    /// Loads the rules on first access and returns the cached copy afterwards, so edits to the file
    /// after the first check are not seen by this instance.
    /// </summary>
    RuleDefinitions RuleDefinitions
    {
      get
      {
        if ( ruleDefinitions != null )
          return ruleDefinitions;
        else
        {
          ruleDefinitions = DeserializeRuleSetXml( ConfigSection[_CONFIG_FILENAME_KEY] );
          return ruleDefinitions;
        }
      }
    }
    #endregion
    #endregion

    #region ITypedTreeValidator Members
    /// <summary>
    /// Convenience overload that discards the error summary.
    /// </summary>
    public Boolean CanSetRoot(Item CandidateRoot)
    {
      ICollection<String> ValidationSummary;
      return CanSetRoot( CandidateRoot, out ValidationSummary );
    }

    public Boolean CanSetRoot(Item CandidateRoot, out ICollection<String> ValidationSummary)
    {
      MyLog.Debug( "------------------------------------------------------" );
      LogStack();
      MyLog.DebugFormat( "CandidateRoot : ({0}) {1}::{2} ", CandidateRoot.Id, CandidateRoot.Name, CandidateRoot.ItemType );
      RECanSetRootInput input = new RECanSetRootInput( CandidateRoot, MyLog );
      // The rule set is looked up by name, so the file must define one called CanSetRoot.
      RuleSet ruleset = RuleDefinitions.RuleSets[_CAN_SETROOT_KEY];
      // The engine binds the rules to the runtime type of the input, so rule expressions refer to
      // the public fields of that REInput subclass.
      RuleEngine engine = new RuleEngine( ruleset, input.GetType() );
      engine.Execute( input );
      ValidationSummary = input.errors;
      return input.isValid;
    }

    public Boolean CanAttach( Item Parent, Item CandidateChild )
    {
      ICollection<String> ValidationSummary;
      return CanAttach( Parent, CandidateChild, out ValidationSummary );
    }

    /// <summary>
    /// Frame 1 skips LogStack itself, so the log shows the calling check's method name and
    /// location; file and line details appear only when debug symbols are available.
    /// </summary>
    private void LogStack()
    {
      System.Diagnostics.StackFrame frame = new System.Diagnostics.StackFrame( 1, true );
      System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace( frame );
      MyLog.DebugFormat( "{0} {1}", frame.GetMethod().Name, stackTrace.ToString().TrimEnd() );
    }
    public Boolean CanAttach( Item Parent, Item CandidateChild, out ICollection<String> ValidationSummary )
    {
      if ( Parent == null )
        throw new ArgumentNullException( "Parent" );
      if ( CandidateChild == null )
        throw new ArgumentNullException( "CandidateChild" );
      MyLog.Debug( "------------------------------------------------------" );
      LogStack();
      MyLog.DebugFormat( "Parent : ({0}) {4}::{1} , CandidateChild : ({2}) {5}::{3}",
          Parent != null ? Parent.Id : 0,
          Parent != null ? ( Parent.ItemType != null ? Parent.ItemType : "null type" ) : "null",
          CandidateChild.Id,
          CandidateChild.ItemType,
          Parent != null ? Parent.Name : "null name",
          CandidateChild.Name
          );

      RECanAttachInput input = new RECanAttachInput( Parent, CandidateChild, MyLog );
      RuleSet ruleset = RuleDefinitions.RuleSets[_CAN_ATTACH_KEY];
      RuleEngine engine = new RuleEngine( ruleset, input.GetType() );
      engine.Execute( input );
      ValidationSummary = input.errors;
      return input.isValid;
    }

    public Boolean CanRemove(Item Parent, Item Child)
    {
      ICollection<String> ValidationSummary;
      return CanRemove( Parent, Child, out ValidationSummary );
    }

    public Boolean CanRemove(Item Parent, Item Child, out ICollection<String> ValidationSummary)
    {
      if ( Parent == null )
        throw new ArgumentNullException( "Parent" );
      if ( Child == null )
        throw new ArgumentNullException( "Child" );
      MyLog.Debug( "------------------------------------------------------" );
      LogStack();
      MyLog.DebugFormat( "Parent : ({0}) {4}::{1} , Child : ({2}) {5}::{3}",
          Parent != null ? Parent.Id : 0,
          Parent != null ? ( Parent.ItemType != null ? Parent.ItemType : "null type" ) : "null",
          Child.Id,
          Child.ItemType,
          Parent != null ? Parent.Name : "null name",
          Child.Name
          );

      RECanRemoveInput input = new RECanRemoveInput( Parent, Child, MyLog );
      RuleSet ruleset = RuleDefinitions.RuleSets[_CAN_REMOVE_KEY];
      RuleEngine engine = new RuleEngine( ruleset, input.GetType() );
      engine.Execute( input );
      ValidationSummary = input.errors;
      return input.isValid;
    }

    public Boolean CanContain(Item Container, ContentBase CandidateContent)
    {
      ICollection<String> ValidationSummary;
      return CanContain( Container, CandidateContent, out ValidationSummary );
    }

    /// <summary>
    /// Unlike the other checks, this one writes no debug trace before running its rules.
    /// </summary>
    public Boolean CanContain(Item Container, ContentBase CandidateContent, out ICollection<String> ValidationSummary)
    {
      if ( Container == null )
        throw new ArgumentNullException( "Container" );
      if ( CandidateContent == null )
        throw new ArgumentNullException( "CandidateContent" );

      RECanContainInput input = new RECanContainInput( Container, CandidateContent, MyLog );
      RuleSet ruleset = RuleDefinitions.RuleSets[_CAN_CONTAIN_KEY];
      RuleEngine engine = new RuleEngine( ruleset, input.GetType() );
      engine.Execute( input );
      ValidationSummary = input.errors;
      return input.isValid;
    }

    /// <summary>
    /// With doGet set and no candidate child, the rules are run to list allowed child types. Parent
    /// must not be null, since its ItemType is read after execution.
    /// </summary>
    public ICollection<String> GetValidChildItemTypes(Item Parent)
    {
      RECanAttachInput input = new RECanAttachInput( Parent, null, MyLog );
      input.doGet = true;
      RuleSet ruleset = RuleDefinitions.RuleSets[_CAN_ATTACH_KEY];
      RuleEngine engine = new RuleEngine( ruleset, input.GetType() );
      engine.Execute( input );

      // The indexer returns every value added under the key joined by commas, which is split back
      // into a list with empty entries dropped. E.g. "Page" and "News" added under "Folder" read
      // back as "Page,News" and become ["Page", "News"]; a parent type with no entry yields an
      // empty list.
      return input.tbl[Parent.ItemType] == null ? new List<String>() : new List<String>( input.tbl[Parent.ItemType].Split( new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries ) );
    }

    public ICollection<String> GetValidRootItemTypes()
    {
      RECanSetRootInput input = new RECanSetRootInput( null, MyLog );
      input.doGet = true;
      RuleSet ruleset = RuleDefinitions.RuleSets[_CAN_SETROOT_KEY];
      RuleEngine engine = new RuleEngine( ruleset, input.GetType() );
      engine.Execute( input );
      // Returns the input's own list as filled by the rules, with no splitting, since each root
      // type is a separate entry.
      return input.tbl;
    }

    public ICollection<String> GetValidContentTypes(Item Container)
    {
      RECanContainInput input = new RECanContainInput( Container, null, MyLog );
      input.doGet = true;
      RuleSet ruleset = RuleDefinitions.RuleSets[_CAN_CONTAIN_KEY];
      RuleEngine engine = new RuleEngine( ruleset, input.GetType() );
      engine.Execute( input );

      // Same splitting as for child types, keyed by the container's item type; Container must not
      // be null.
      return input.tbl[Container.ItemType] == null ? new List<String>() : new List<String>( input.tbl[Container.ItemType].Split( new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries ) );
    }
    #endregion
  }
  #endregion
}
