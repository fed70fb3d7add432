/*
 * Turns a natural-language request into a GridDefinition made of POV filters, column and row
 * dimensions and a data measure. TranslateQueryAsync first asks LocalContextManager for a stored
 * successful query close enough to reuse. Otherwise it needs the cached metadata text, embeds it
 * with the request in a prompt, sends that to N8nService, parses the JSON reply and checks the
 * dimension names against cached metadata. Every outcome, including an exception, comes back as a
 * QueryTranslationResult rather than being thrown. SaveSuccessfulTranslation is how results reach
 * the history that later lookups draw from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Captain_EPM_Addin.Core
{
public class AIQueryTranslator
{
    private readonly MetadataService _metadataService;
    private readonly N8nService _n8nService;
    private readonly LocalContextManager _contextManager;

    public AIQueryTranslator(
        MetadataService metadataService,
        N8nService n8nService,
        LocalContextManager contextManager)
    {
        _metadataService = metadataService;
        _n8nService = n8nService;
        _contextManager = contextManager;
    }

    public async Task<QueryTranslationResult> TranslateQueryAsync(
        string naturalLanguageQuery, 
        int tenantId, 
        int userId)
    {
        try
        {
            // Step 1: Check if we've seen similar queries before
            var learnedMatch = _contextManager.FindSimilarQuery(naturalLanguageQuery);
            // A learned match returns at once, before metadata is read, so it needs no metadata
            // and is not validated again. Its Confidence is the similarity score, which is at
            // least 0.7 because of the context manager's threshold.
            if (learnedMatch != null)
            {
                return new QueryTranslationResult
                {
                    Success = true,
                    GridDefinition = learnedMatch.GridDefinition,
                    Source = "Learned Pattern",
                    Confidence = learnedMatch.Similarity
                };
            }

            // Step 2: Get current metadata context
            string metadataContext = _metadataService.GetCachedContext();
            // The AI is not called at all when the cached context text is null or empty.
            if (string.IsNullOrEmpty(metadataContext))
            {
                return new QueryTranslationResult
                {
                    Success = false,
                    Error = "Metadata not available. Please refresh metadata first via 'Refresh Metadata' button."
                };
            }

            // Step 3: Build AI prompt with metadata context
            string translationPrompt = BuildTranslationPrompt(naturalLanguageQuery, metadataContext);

            // Step 4: Send to AI Agent via N8nService
            string sessionId = Guid.NewGuid().ToString();
            // A fresh session id and an empty history mean no earlier messages are sent along with
            // the prompt.
            var emptyHistory = new List<ChatMessageEntity>();
            
            string aiResponse = await _n8nService.TriggerAgentAsync(
                translationPrompt, 
                tenantId, 
                userId, 
                sessionId, 
                emptyHistory);

            // Step 5: Parse AI response into GridDefinition
            GridDefinition gridDef = ExtractGridDefinition(aiResponse);

            // Null here means the reply could not be parsed as JSON even after fence stripping;
            // the raw reply goes into the error text.
            if (gridDef == null)
            {
                return new QueryTranslationResult
                {
                    Success = false,
                    Error = $"AI could not translate query. Response: {aiResponse}"
                };
            }

            // Step 6: Validate GridDefinition
            ValidationResult validation = ValidateGridDefinition(gridDef);
            // Validation reads GetCachedMetadata, a separate call from the context text used in
            // the prompt, so it can still fail with 'No metadata available' after the AI has
            // answered.
            if (!validation.IsValid)
            {
                return new QueryTranslationResult
                {
                    Success = false,
                    Error = $"Invalid grid definition: {validation.Error}"
                };
            }

            // Step 7: Return successful translation
            return new QueryTranslationResult
            {
                Success = true,
                GridDefinition = gridDef,
                Source = "AI Translation",
                Confidence = 0.85,
                AIExplanation = ExtractExplanation(aiResponse)
            };
        }
        catch (Exception ex)
        {
            // Any exception from the history lookup, the agent call or elsewhere becomes a failed
            // result carrying only ex.Message.
            return new QueryTranslationResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// The metadata text and the user query sit between tag markers. Doubled quotes and braces in
    /// the verbatim interpolated string come out as single ones, so the model sees literal JSON in
    /// the format and example sections. The keys named there (pov, columns, rows, data,
    /// explanation) are the ones ExtractGridDefinition and ExtractExplanation read, so both sides
    /// must change together.
    /// </summary>
    private string BuildTranslationPrompt(string query, string metadataContext)
    {
        return $@"You are an EPM Query Translator. Convert the user's natural language query into a JSON GridDefinition for Oracle EPM Cloud.

<metadata>
{metadataContext}
</metadata>

<rules>
1. **POV (Point of View)**: Single member selections that filter the grid. Use dimension:member format.
2. **Columns**: Dimensions to display as columns (horizontal).
3. **Rows**: Dimensions to display as rows (vertical).
4. **Data**: The measure/account to retrieve (e.g., Revenue, Actuals, Budget).

5. **Member Matching**:
   - Use EXACT member names from metadata
   - If member not found, use closest match or parent
   - Case-insensitive matching allowed
   - Alias matching allowed

6. **Time Periods**:
   - ""Q1"" → Find in Period dimension
   - ""January"" → Find in Period dimension
   - ""2024"" → Find in Year dimension (or include in POV)

7. **Comparison Keywords**:
   - ""vs"", ""compared to"", ""versus"" → Add both dimensions to columns
   - ""by"" → Add dimension to rows or columns
</rules>

<user_query>
{query}
</user_query>

Respond in this EXACT JSON format (no markdown, no explanation before/after):
{{
  ""pov"": {{""Dimension1"": ""Member1"", ""Dimension2"": ""Member2""}},
  ""columns"": [""Dimension3""],
  ""rows"": [""Dimension4""],
  ""data"": ""MeasureName"",
  ""explanation"": ""Brief explanation of the translation""
}}

Example:
User: ""Show Q1 revenue by product""
Response:
{{
  ""pov"": {{""Period"": ""Q1""}},
  ""columns"": [""Product""],
  ""rows"": [],
  ""data"": ""Revenue"",
  ""explanation"": ""Filtering to Q1, displaying Product dimension in columns, retrieving Revenue measure""
}}";
    }

    private GridDefinition ExtractGridDefinition(string aiResponse)
    {
        try
        {
            // Remove markdown code blocks if present
            string json = aiResponse.Trim();
            // For a reply wrapped in a code fence, everything up to the first newline is dropped
            // and everything from the last fence on is cut. This leaves the bare object for
            // JObject.Parse.
            if (json.StartsWith("```"))
            {
                json = json.Substring(json.IndexOf('\n') + 1);
                json = json.Substring(0, json.LastIndexOf("```"));
            }

            // Parse JSON
            var jObj = JObject.Parse(json);

            // Because the collections start empty, a reply missing pov, columns or rows still
            // yields a definition; a missing data key leaves DataMeasure null.
            var gridDef = new GridDefinition
            {
                DataMeasure = jObj["data"]?.ToString(),
                POV = new Dictionary<string, string>(),
                Columns = new List<string>(),
                Rows = new List<string>()
            };

            // Extract POV
            if (jObj["pov"] is JObject povObj)
            {
                foreach (var prop in povObj.Properties())
                {
                    // String values are stored as bare text without quotes; a non-string value
                    // such as a nested object is stored as its JSON text.
                    gridDef.POV[prop.Name] = prop.Value.ToString();
                }
            }

            // Extract Columns
            if (jObj["columns"] is JArray columnsArray)
            {
                gridDef.Columns = columnsArray.Select(c => c.ToString()).ToList();
            }

            // Extract Rows
            if (jObj["rows"] is JArray rowsArray)
            {
                gridDef.Rows = rowsArray.Select(r => r.ToString()).ToList();
            }

            return gridDef;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// This parses the trimmed reply again but without fence stripping, so a fenced reply that
    /// translated fine gets the default explanation text.
    /// </summary>
    private string ExtractExplanation(string aiResponse)
    {
        try
        {
            var jObj = JObject.Parse(aiResponse.Trim());
            return jObj["explanation"]?.ToString() ?? "Query translated successfully.";
        }
        catch
        {
            return "Query translated successfully.";
        }
    }

    /// <summary>
    /// Only dimension names are checked: POV member values and DataMeasure pass through as the AI
    /// gave them. Distinct is case-sensitive while the lookup ignores case, so 'Period' in POV and
    /// 'period' in columns are each checked and both accepted. Unknown names are reported before
    /// the empty-grid error.
    /// </summary>
    private ValidationResult ValidateGridDefinition(GridDefinition gridDef)
    {
        // Get metadata to validate against
        var metadata = _metadataService.GetCachedMetadata();
        if (metadata == null)
        {
            return new ValidationResult { IsValid = false, Error = "No metadata available" };
        }

        // Check if dimension names are valid
        // Check POV keys, Column values, and Row values against known dimension names
        foreach (var dim in gridDef.POV.Keys.Concat(gridDef.Columns).Concat(gridDef.Rows).Distinct())
        {
            if (!metadata.Dimensions.Any(d => d.Name.Equals(dim, StringComparison.OrdinalIgnoreCase)))
            {
                return new ValidationResult 
                { 
                    IsValid = false, 
                    Error = $"Dimension '{dim}' not found in metadata. Available: {string.Join(", ", metadata.Dimensions.Select(d => d.Name))}" 
                };
            }
        }

        // Check if grid has at least one dimension
        if (gridDef.Columns.Count == 0 && gridDef.Rows.Count == 0)
        {
            // A grid holding only POV filters, for example {Period: Q1} with no columns or rows,
            // is rejected here.
            return new ValidationResult 
            { 
                IsValid = false, 
                Error = "Grid must have at least one dimension in columns or rows" 
            };
        }

        return new ValidationResult { IsValid = true };
    }

    /// <summary>
    /// Records the flag passed in, so failures are stored too; FindSimilarQuery later considers
    /// only entries saved with true. The timestamp is local time, and history trimming and ordering
    /// sort on it.
    /// </summary>
    public void SaveSuccessfulTranslation(string originalQuery, GridDefinition gridDef, bool wasSuccessful)
    {
        _contextManager.SaveQueryPattern(new QueryPattern
        {
            Timestamp = DateTime.Now,
            UserQuery = originalQuery,
            GridDefinition = gridDef,
            WasSuccessful = wasSuccessful
        });
    }
}

/// <summary>
/// Serves as the AI result, as the learned match and as the stored form inside QueryPattern
/// history. Its property names therefore also shape the saved history JSON.
/// </summary>
public class GridDefinition
{
    public Dictionary<string, string> POV { get; set; } = new Dictionary<string, string>();
    public List<string> Columns { get; set; } = new List<string>();
    public List<string> Rows { get; set; } = new List<string>();
    public string DataMeasure { get; set; }
}

/// <summary>
/// A success carries GridDefinition, Source and Confidence, and only the AI path sets
/// AIExplanation; a failure sets only Error.
/// </summary>
public class QueryTranslationResult
{
    public bool Success { get; set; }
    public GridDefinition GridDefinition { get; set; }
    public string Source { get; set; }
    public double Confidence { get; set; }
    public string AIExplanation { get; set; }
    public string Error { get; set; }
}

public class ValidationResult
{
    public bool IsValid { get; set; }
    public string Error { get; set; }
}
}
