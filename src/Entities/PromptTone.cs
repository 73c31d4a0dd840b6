/*
 * Shapes a prompt-tone search reply: a code, a message, a timestamp and a traceId wrap a result
 * list of PromptTone entries. Each entry carries an id, a product type, a code, a sort order, a
 * language, a URL, a name, a file length and an update time.
 */
using System;
using System.Collections.Generic;

namespace Lordario.Protocal.Entities;

public class PromptToneSearchResponse
    {
        public int code { get; set; }

        public string message { get; set; }

        public long timestamp { get; set; }

        public string traceId { get; set; }

        public List<PromptTone> result { get; set; }
    }

    public class PromptTone
    {
        public string Id { get; set; }

        public int ProductType { get; set; }

        public string Code { get; set; }

        public int Sort { get; set; }

        public string Lang { get; set; }

        public string Url { get; set; }

        public string Name { get; set; }

        public long FileLength { get; set; }

        public DateTime UpdateTime { get; set; }


    }
