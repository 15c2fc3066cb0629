/*
 * Describes one WMI event subscription as JSON with snake_case keys: the filter's query, language
 * and namespace, the consumer's type and name, command-line or script settings, and optional
 * filter and consumer paths of a binding. Properties missing from the JSON keep their
 * initializers, so the nullable ones stay null and the rest take the defaults below.
 */
using System.Text.Json.Serialization;

namespace StartupMonitor.Service.Services.Wmi;

public class WmiSubscriptionPayload
{
    [JsonPropertyName("command_line_template")]
    public string? CommandLineTemplate { get; set; }

    [JsonPropertyName("executable_path")]
    public string? ExecutablePath { get; set; }

    [JsonPropertyName("working_directory")]
    public string? WorkingDirectory { get; set; }

    [JsonPropertyName("scripting_engine")]
    public string? ScriptingEngine { get; set; }

    [JsonPropertyName("script_text")]
    public string? ScriptText { get; set; }

    [JsonPropertyName("script_file_name")]
    public string? ScriptFileName { get; set; }

    [JsonPropertyName("binding_filter_path")]
    public string? BindingFilterPath { get; set; }

    [JsonPropertyName("binding_consumer_path")]
    public string? BindingConsumerPath { get; set; }
    
    /// <summary>
    /// When the JSON omits the consumer type, this defaults to the command-line consumer class.
    /// </summary>
    [JsonPropertyName("consumer_type")]
    public string ConsumerType { get; set; } = "CommandLineEventConsumer";

    [JsonPropertyName("consumer_name")]
    public string ConsumerName { get; set; } = "";

    [JsonPropertyName("filter_name")]
    public string FilterName { get; set; } = "";

    [JsonPropertyName("filter_query")]
    public string FilterQuery { get; set; } = "";

    [JsonPropertyName("filter_query_language")]
    public string FilterQueryLanguage { get; set; } = "WQL";

    /// <summary>
    /// Namespace the filter query runs in when the JSON gives none.
    /// </summary>
    [JsonPropertyName("filter_namespace")]
    public string FilterNamespace { get; set; } = @"root\cimv2";
}
