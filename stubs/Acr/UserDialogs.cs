// Stand-in for Acr.UserDialogs: the dialog service, its configs and results. StubUserDialogs takes
// the user's answers from queues that the host (a test, the example) fills, and records and logs
// what it shows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public enum InputType
    {
        Default,
        Name
    }

    public enum MaskType
    {
        Black,
        Clear,
        Gradient,
        None
    }

    public interface IUserDialogs
    {
        IDisposable Alert(string message, string title = null, string okText = null);
        IDisposable Alert(AlertConfig config);
        Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null);
        Task AlertAsync(AlertConfig config, CancellationToken? cancelToken = null);
        IDisposable Confirm(ConfirmConfig config);
        Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null);
        IDisposable ActionSheet(ActionSheetConfig config);
        IDisposable Prompt(PromptConfig config);
        void ShowLoading(string title = null, MaskType? maskType = null);
        void HideLoading();
        IDisposable Toast(string title, TimeSpan? dismissTimer = null);
    }

    public class AlertConfig
    {
        public string Message { get; set; }
        public string OkText { get; set; }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
        public Action<bool> OnAction { get; set; }
    }

    public class ActionSheetOption
    {
        public ActionSheetOption(string text, Action action = null, string icon = null)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; }
        public Action Action { get; }
    }

    public class ActionSheetConfig
    {
        public string Title { get; set; }
        public IList<ActionSheetOption> Options { get; set; } = new List<ActionSheetOption>();
        public ActionSheetOption Cancel { get; set; }
        public bool UseBottomSheet { get; set; }
    }

    public class PromptConfig
    {
        public InputType InputType { get; set; }
        public string Message { get; set; }
        public string Text { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
        public string Placeholder { get; set; }
        public int? MaxLength { get; set; }
        public Action<PromptResult> OnAction { get; set; }
        public Action<PromptTextChangedArgs> OnTextChanged { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Value = text;
        }

        public bool Ok { get; }
        public string Value { get; }
        public string Text => Value;
    }

    public class PromptTextChangedArgs
    {
        public string Value { get; internal set; }

        /// <summary>False disables OK.</summary>
        public bool IsValid { get; set; } = true;
    }

    /// <summary>
    /// Dialogs without a screen. Each confirm, action sheet and prompt takes the next answer from
    /// its queue, or cancels when the queue is empty: a confirm answers true (OK) or false; an
    /// action sheet answers an option's text, or null for its Cancel option; a prompt answers the
    /// text typed (cut to MaxLength), or null for Cancel, and answers Cancel too when OnTextChanged
    /// marks the text invalid (OK is disabled then). Callbacks run before the call returns.
    /// </summary>
    public class StubUserDialogs : IUserDialogs
    {
        public ConcurrentQueue<bool> ConfirmAnswers { get; } = new ConcurrentQueue<bool>();
        public ConcurrentQueue<string> ActionSheetAnswers { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> PromptAnswers { get; } = new ConcurrentQueue<string>();

        public List<string> Alerts { get; } = new List<string>();
        public List<string> Toasts { get; } = new List<string>();

        /// <summary>The title of each ShowLoading.</summary>
        public List<string> Loadings { get; } = new List<string>();

        public bool IsLoading { get; private set; }

        public IDisposable Alert(string message, string title = null, string okText = null)
        {
            Record(Alerts, "Alert", title == null ? message : title + ": " + message);
            return new Shown();
        }

        public IDisposable Alert(AlertConfig config)
        {
            return Alert(config.Message);
        }

        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null)
        {
            Alert(message, title);
            return Task.CompletedTask;
        }

        public Task AlertAsync(AlertConfig config, CancellationToken? cancelToken = null)
        {
            Alert(config);
            return Task.CompletedTask;
        }

        public IDisposable Confirm(ConfirmConfig config)
        {
            config.OnAction?.Invoke(Answer(config));
            return new Shown();
        }

        public Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null)
        {
            return Task.FromResult(Answer(config));
        }

        public IDisposable ActionSheet(ActionSheetConfig config)
        {
            ActionSheetAnswers.TryDequeue(out var answer);
            var option = answer == null
                ? config.Cancel
                : config.Options.FirstOrDefault(x => x.Text == answer)
                  ?? (config.Cancel?.Text == answer ? config.Cancel : null);
            if (answer != null && option == null)
            {
                throw new InvalidOperationException($"Action sheet answer '{answer}' is not one of its options");
            }

            Console.WriteLine($"[ActionSheet] {config.Title} [{string.Join(" | ", config.Options.Select(x => x.Text))}] -> {option?.Text ?? "(dismissed)"}");
            option?.Action?.Invoke();
            return new Shown();
        }

        public IDisposable Prompt(PromptConfig config)
        {
            PromptAnswers.TryDequeue(out var text);
            if (text != null && config.MaxLength.HasValue && text.Length > config.MaxLength.Value)
            {
                text = text.Substring(0, config.MaxLength.Value);
            }
            if (text != null && config.OnTextChanged != null)
            {
                var args = new PromptTextChangedArgs { Value = text };
                config.OnTextChanged(args);
                if (!args.IsValid)
                {
                    Console.WriteLine($"[Prompt] {config.Message}: '{text}' is invalid, OK disabled");
                    text = null;
                }
            }

            Console.WriteLine($"[Prompt] {config.Message} -> {(text == null ? "(cancel)" : "'" + text + "'")}");
            config.OnAction?.Invoke(text == null ? new PromptResult(false, config.Text) : new PromptResult(true, text));
            return new Shown();
        }

        public void ShowLoading(string title = null, MaskType? maskType = null)
        {
            IsLoading = true;
            Record(Loadings, "Loading", title);
        }

        public void HideLoading()
        {
            if (IsLoading)
            {
                IsLoading = false;
                Console.WriteLine("[Loading] hidden");
            }
        }

        public IDisposable Toast(string title, TimeSpan? dismissTimer = null)
        {
            Record(Toasts, "Toast", title);
            return new Shown();
        }

        bool Answer(ConfirmConfig config)
        {
            var ok = ConfirmAnswers.TryDequeue(out var answer) && answer;
            Console.WriteLine($"[Confirm] {config.Message} -> {(ok ? "OK" : "Cancel")}");
            return ok;
        }

        static void Record(List<string> list, string kind, string text)
        {
            lock (list)
            {
                list.Add(text);
            }
            Console.WriteLine($"[{kind}] {text}");
        }

        /// <summary>A dialog already answered: closing it does nothing.</summary>
        class Shown : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
